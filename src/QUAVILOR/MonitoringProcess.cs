using System.Management;
using SNOWDROP.QUAVILOR;
namespace SNOWDROP.QUAVILOR
{
    /// <summary>
    /// Callback invoked with the process a watcher reports.
    /// </summary>
    public delegate void ProcessEventHandler(Win32_Process proc);
}
