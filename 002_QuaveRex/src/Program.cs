/*
 * Registers process-wide handlers that log crashes and unobserved task faults, logs the start
 * attempt, then hands control to the Windows service runtime hosting one QuaveRex service. The
 * handlers are attached first so that failures during startup are also logged.
 */
using QuaveRex.Helper;
using System;
using System.ServiceProcess;
using System.Threading.Tasks;
using Model = QuaveRex.Model;

namespace QuaveRex
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                var ex = args.ExceptionObject as Exception;
                // ExceptionObject need not be an Exception, so a non-Exception object is wrapped
                // in one carrying its text.
                SWLogHelper.AddLog((Model.ClientInfo)null, 900, "Unhandled exception - service is terminating", DateTime.UtcNow,
                    ex ?? new Exception("Non-Exception unhandled object: " + args.ExceptionObject?.ToString()));
            };

            TaskScheduler.UnobservedTaskException += (sender, args) =>
            {
                SWLogHelper.AddLog((Model.ClientInfo)null, 901, "Unobserved task exception", DateTime.UtcNow, args.Exception);
                // Marks the fault as handled, so the runtime does not escalate it after logging.
                args.SetObserved();
            };

            SWLogHelper.AddLog(null, 0, VersionInfo.Current.ToString(), DateTime.UtcNow, 0, "QuaveRex is trying to Start and entered Main() method");
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new QuaveRex()
            };
            // Blocks until the service stops.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
