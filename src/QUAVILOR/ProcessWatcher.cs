using System;
using System.Management;
using SNOWDROP.QUAVILOR;

namespace ProcessWatcher
{
    /// <summary>
    /// Watches Win32_Process through WMI for one app: a process with the given name whose command
    /// line holds the given parameter, so that apps sharing an executable don't see each other.
    /// </summary>
    public class ProcessWatcher : ManagementEventWatcher
    {
        public event ProcessEventHandler ProcessCreated;
        public event ProcessEventHandler ProcessDeleted;

        private readonly string _processName;
        private readonly string _parameter;

        /// <summary>
        /// watchtime is the number of seconds between WMI's looks at the processes.
        /// </summary>
        public ProcessWatcher(string processName, string parameter, string watchtime)
        {
            _processName = processName;
            _parameter = parameter;
            Query = new WqlEventQuery("__InstanceOperationEvent", TimeSpan.FromSeconds(Convert.ToDouble(watchtime)), "TargetInstance ISA 'Win32_Process'");
            EventArrived += watcher_EventArrived;
        }

        private void watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            var proc = new Win32_Process((ManagementBaseObject)e.NewEvent["TargetInstance"]);
            if (!string.Equals(proc.Name, _processName, StringComparison.OrdinalIgnoreCase)
                || proc.CommandLine == null || !proc.CommandLine.Contains(_parameter))
            {
                return;
            }
            string eventClass = (string)e.NewEvent["__CLASS"];
            if (eventClass == "__InstanceCreationEvent" && ProcessCreated != null)
            {
                ProcessCreated(proc);
            }
            else if (eventClass == "__InstanceDeletionEvent" && ProcessDeleted != null)
            {
                ProcessDeleted(proc);
            }
        }
    }
}
