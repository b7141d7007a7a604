/*
 * Windows service shell that builds and starts a JobScheduler when Windows starts the service and
 * stops it on shutdown.
 */
using System.ComponentModel;
using System.ServiceProcess;

namespace QuaveRex
{
    public class QuaveRex : ServiceBase
    {
        private JobScheduler scheduler;
        private IContainer components;

        public QuaveRex()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Created here rather than in the constructor, so each start gets a new scheduler.
            scheduler = new JobScheduler();
            scheduler.Start();
        }

        protected override void OnStop()
        {
            // The scheduler is null if OnStart never ran or failed before assigning it.
            if (scheduler != null)
            {
                scheduler.Stop();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "QuaveRex";
        }
    }
}
