using System.ComponentModel;
using System.ServiceProcess;
 
namespace SNOWDROP.QUAVILOR
{
    partial class WatchService : ServiceBase
    {
        protected override void Dispose(bool disposing)
        {
            if ((disposing) && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "Service1";
        }

        private IContainer components = null;
    }
}
