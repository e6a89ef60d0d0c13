/*
 * Entry point that hands one WatchService to the service control manager.
 */
using System.ServiceProcess;
 
namespace SNOWDROP.QUAVILOR
{
    static class Program
    {
        // ReSharper disable once UnusedMember.Local
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new WatchService() });
        }
    }
}
