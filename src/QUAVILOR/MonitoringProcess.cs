/*
 * Wraps a WMI ManagementBaseObject for a process and reads its CommandLine, ProcessId,
 * ExecutablePath and Name properties by name; ProcessEventHandler hands such a wrapper to its
 * subscribers.
 */
using System.Management;
namespace SNOWDROP.QUAVILOR
{
    public delegate void ProcessEventHandler(Win32_Process proc);

    /// <summary>
    /// The process a WMI event carries, read from the object it wraps.
    /// </summary>
    public class Win32_Process
    {
        private readonly ManagementBaseObject _process;

        public Win32_Process(ManagementBaseObject process)
        {
            _process = process;
        }

        public string CommandLine
        {
            get { return (string)_process["CommandLine"]; }
        }

        public uint ProcessId
        {
            // The cast unboxes, so it throws if the value is null or not a boxed uint.
            get { return (uint)_process["ProcessId"]; }
        }

        public string ExecutablePath
        {
            get { return (string)_process["ExecutablePath"]; }
        }

        public string Name
        {
            get { return (string)_process["Name"]; }
        }
    }
}
