// Stand-in for WMI (System.Management) that reads the processes from Linux's /proc: Mono's own
// System.Management throws NotImplementedException for every call. It holds only the members that
// MainWatcher.ProcessStop and ProcessWatcher call, for the class Win32_Process.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    /// <summary>
    /// A WMI object: its properties by name.
    /// </summary>
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName]
        {
            get { return _properties[propertyName]; }
        }
    }

    /// <summary>
    /// A WMI object that a query returns.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties)
            : base(properties)
        {
        }

        /// <summary>
        /// One Win32_Process for each process in /proc with a command line, whose words are quoted
        /// where they hold a space or a backslash, so that it starts the same words again; kernel
        /// threads and zombies have none, and a process that ends while it is read is skipped.
        /// </summary>
        internal static Dictionary<uint, ManagementObject> ReadProcesses()
        {
            var processes = new Dictionary<uint, ManagementObject>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                uint pid;
                if (!uint.TryParse(Path.GetFileName(dir), out pid))
                {
                    continue;
                }
                try
                {
                    string cmdline = File.ReadAllText(dir + "/cmdline").TrimEnd('\0');
                    if (cmdline.Length == 0)
                    {
                        continue;
                    }
                    string[] words = cmdline.Split('\0');
                    string name = File.ReadAllText(dir + "/comm").TrimEnd('\n');
                    // A script's own path, not its interpreter's, where a word names the file.
                    string executablePath = Array.Find(words, w => Path.GetFileName(w) == name) ?? ReadLink(dir + "/exe");
                    processes[pid] = new ManagementObject(new Dictionary<string, object>
                    {
                        { "ProcessId", pid },
                        { "Name", name },
                        { "CommandLine", string.Join(" ", Array.ConvertAll(words, w => w.IndexOfAny(new[] { ' ', '\\' }) >= 0 ? "\"" + w + "\"" : w)) },
                        { "ExecutablePath", executablePath }
                    });
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            return processes;
        }

        [DllImport("libc", EntryPoint = "readlink")]
        private static extern IntPtr NativeReadLink(string path, byte[] buffer, IntPtr size);

        private static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            long length = NativeReadLink(path, buffer, new IntPtr(buffer.Length)).ToInt64();
            return length < 0 ? null : Encoding.UTF8.GetString(buffer, 0, (int)length);
        }
    }

    /// <summary>
    /// The objects that ManagementObjectSearcher.Get returns.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }
    }

    /// <summary>
    /// The WMI namespace a query runs in; here always root\CIMV2.
    /// </summary>
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
        }
    }

    /// <summary>
    /// A WQL SELECT query.
    /// </summary>
    public class SelectQuery
    {
        public SelectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    /// <summary>
    /// Runs a query of the form SELECT ... FROM Win32_Process WHERE Property LIKE 'pattern', where
    /// % and _ are wildcards and a backslash makes the next character plain.
    /// </summary>
    public class ManagementObjectSearcher
    {
        private static readonly Regex _wql = new Regex(
            @"^\s*SELECT\s+.+?\s+FROM\s+Win32_Process\s+WHERE\s+(\w+)\s+LIKE\s+'((?:[^'\\]|\\.)*)'\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly SelectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
        {
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            Match match = _wql.Match(_query.QueryString);
            if (!match.Success)
            {
                throw new NotSupportedException("Query not supported: " + _query.QueryString);
            }
            var pattern = new StringBuilder("^");
            string like = match.Groups[2].Value;
            for (int i = 0; i < like.Length; i++)
            {
                if (like[i] == '%')
                {
                    pattern.Append(".*");
                }
                else if (like[i] == '_')
                {
                    pattern.Append('.');
                }
                else
                {
                    pattern.Append(Regex.Escape((like[i] == '\\' ? like[++i] : like[i]).ToString()));
                }
            }
            var regex = new Regex(pattern.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var found = new List<ManagementObject>();
            foreach (ManagementObject process in ManagementObject.ReadProcesses().Values)
            {
                string value = Convert.ToString(process[match.Groups[1].Value]);
                if (regex.IsMatch(value))
                {
                    found.Add(process);
                }
            }
            return new ManagementObjectCollection(found);
        }
    }

    /// <summary>
    /// A WQL event query: events of one class, looked for every WithinInterval.
    /// </summary>
    public class WqlEventQuery
    {
        public WqlEventQuery(string eventClassName, TimeSpan withinInterval, string condition)
        {
            EventClassName = eventClassName;
            WithinInterval = withinInterval;
        }

        public string EventClassName { get; private set; }

        public TimeSpan WithinInterval { get; private set; }
    }

    /// <summary>
    /// What EventArrived hands on: the event, whose TargetInstance is the process.
    /// </summary>
    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; private set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Watches Win32_Process: looks at /proc every WITHIN interval and reports each new process as
    /// an __InstanceCreationEvent and each one gone as an __InstanceDeletionEvent.
    /// </summary>
    public class ManagementEventWatcher
    {
        public event EventArrivedEventHandler EventArrived;

        public WqlEventQuery Query { get; set; }

        private readonly object _lock = new object();
        private readonly ManualResetEvent _stopped = new ManualResetEvent(false);
        private Thread _thread;
        private long _eventCount;
        private ManagementBaseObject _lastEvent;

        /// <summary>
        /// Takes the first look before it returns, so a process started right after is reported.
        /// </summary>
        public void Start()
        {
            Dictionary<uint, ManagementObject> last = ManagementObject.ReadProcesses();
            _stopped.Reset();
            _thread = new Thread(() =>
            {
                while (!_stopped.WaitOne(Query.WithinInterval))
                {
                    Dictionary<uint, ManagementObject> now = ManagementObject.ReadProcesses();
                    foreach (KeyValuePair<uint, ManagementObject> process in now)
                    {
                        if (!last.ContainsKey(process.Key))
                        {
                            Raise("__InstanceCreationEvent", process.Value);
                        }
                    }
                    foreach (KeyValuePair<uint, ManagementObject> process in last)
                    {
                        if (!now.ContainsKey(process.Key))
                        {
                            Raise("__InstanceDeletionEvent", process.Value);
                        }
                    }
                    last = now;
                }
            });
            _thread.IsBackground = true;
            _thread.Start();
        }

        /// <summary>
        /// Ends the looking; no event is raised after it returns.
        /// </summary>
        public void Stop()
        {
            _stopped.Set();
            if (_thread != null && _thread != Thread.CurrentThread)
            {
                _thread.Join();
            }
        }

        /// <summary>
        /// Blocks until the next event and returns it.
        /// </summary>
        public ManagementBaseObject WaitForNextEvent()
        {
            lock (_lock)
            {
                long seen = _eventCount;
                while (_eventCount == seen)
                {
                    Monitor.Wait(_lock);
                }
                return _lastEvent;
            }
        }

        private void Raise(string eventClass, ManagementObject process)
        {
            if (Query.EventClassName != "__InstanceOperationEvent" && Query.EventClassName != eventClass)
            {
                return;
            }
            var newEvent = new ManagementBaseObject(new Dictionary<string, object>
            {
                { "__CLASS", eventClass },
                { "TargetInstance", process }
            });
            lock (_lock)
            {
                _lastEvent = newEvent;
                _eventCount++;
                Monitor.PulseAll(_lock);
            }
            EventArrived?.Invoke(this, new EventArrivedEventArgs(newEvent));
        }
    }
}
