/*
 * Ties the service's lifetime to MainWatcher. OnStart creates one and calls watchstart. OnStop
 * aborts its watcher threads and waits for each to stop, calls watchstop, kills every process with
 * php.exe in its command line, then disposes the service.
 */
using System.ServiceProcess;

namespace SNOWDROP.QUAVILOR
{
    public partial class WatchService : ServiceBase
    {
        private MainWatcher watcher;
        public WatchService()
        {              
            InitializeComponent();
        }
        protected override void OnStart(string[] args)
        {
            watcher = new MainWatcher();
            watcher.watchstart();
        }
        protected override void OnStop()
        {
            foreach (System.Threading.Thread t in watcher.watcherThreads)
            {
                t.Abort();
                while ((t.ThreadState & System.Threading.ThreadState.Stopped) == 0)
                {
                    System.Threading.Thread.Sleep(1);
                }
            }
                watcher.watchstop();
            MainWatcher.ProcessStop("php.exe");
            Dispose();
        }
    }
}
