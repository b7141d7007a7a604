using QuaveRex.Helper;
using System;
using System.ServiceProcess;

namespace QuaveRex
{
    internal class Program
    {
        static void Main()
        {
            // Logged before ServiceBase.Run, which blocks until the service manager stops every
            // service.
            SWLogHelper.AddLog(null, 0, VersionInfo.Current.ToString(), DateTime.UtcNow, 0, "QuaveRex is trying to Start and entered Main() method");
            ServiceBase[] ServicesToRun = new ServiceBase[]
            {
                new BELNERIXDataService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
