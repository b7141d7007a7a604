/*
 * Parses the updater's command line into an UpdaterOptions object, or runs a one-off action (task
 * install or removal, service recovery setup, help) and returns at once. For an update run it
 * first tries to hand off to a relaunched copy through SelfRelaunch. It then takes a machine-wide
 * named mutex so only one updater runs, and passes the options to Updater.Run. Every outcome
 * becomes an integer exit code cast from UpdateResult, and any exception escaping Dispatch is
 * logged and reported as Failed.
 */
using System;
using System.Threading;

namespace BELNERIXUpdater
{
    internal static class Program
    {
        /// <summary>
        /// The Global\ prefix puts the mutex in the machine-wide namespace, so instances started in
        /// different logon sessions still exclude one another.
        /// </summary>
        private const string SingleInstanceMutex = @"Global\BELNERIX.Updater.SingleInstance";

        /// <summary>
        /// The return value is the process exit code, so an exception that escapes Dispatch is
        /// turned into the Failed code instead of ending the process with an unhandled exception.
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                return Dispatch(args);
            }
            catch (Exception ex)
            {
                UpdaterLog.Error("Updater terminated unexpectedly", ex);
                return (int)UpdateResult.Failed;
            }
        }

        private static int Dispatch(string[] args)
        {
            var options = new UpdaterOptions();
            bool relaunched = false;

            // Arguments are matched after trimming and lower-casing, so '--FORCE ' and '/force'
            // both set Force. Flags accumulate in options, but the task, recovery and help cases
            // return from inside the loop, so anything after them is never examined.
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i].Trim().ToLowerInvariant();
                switch (arg)
                {
                    case "--check":
                    case "/check":
                        // Checking is what an update run does anyway, so this flag is accepted but
                        // changes nothing.
                        break;

                    case "--force":
                    case "/force":
                        options.Force = true;
                        break;

                    case "--dry-run":
                    case "/dry-run":
                        options.DryRun = true;
                        break;

                    case "--relaunched":
                        relaunched = true;
                        break;

                    case "/manifest":
                    case "--manifest":
                        if (i + 1 >= args.Length)
                        {
                            UpdaterLog.Error("--manifest requires a URL or path.");
                            return (int)UpdateResult.Failed;
                        }

                        // The pre-increment consumes the next argument as the value and the loop
                        // skips it, e.g. '--manifest \\srv\share --force' sets ManifestSource and
                        // still sees --force.
                        options.ManifestSource = args[++i];
                        break;

                    case "--install-task":
                    case "/install-task":
                        int minutes = 60;
                        // TryParse writes 0 into minutes when it fails, so the else branch
                        // restores the 60-minute default. A numeric value is consumed by advancing
                        // i; a non-numeric next argument is left alone, but this case returns
                        // before it is read.
                        if (i + 1 < args.Length && int.TryParse(args[i + 1], out minutes))
                        {
                            i++;
                        }
                        else
                        {
                            minutes = 60;
                        }

                        // A successful maintenance action reports NoUpdateAvailable, which is exit
                        // code 0 in the usage text, because no update was attempted.
                        return ScheduledTaskInstaller.Install(minutes)
                            ? (int)UpdateResult.NoUpdateAvailable
                            : (int)UpdateResult.Failed;

                    case "--uninstall-task":
                    case "/uninstall-task":
                        return ScheduledTaskInstaller.Uninstall()
                            ? (int)UpdateResult.NoUpdateAvailable
                            : (int)UpdateResult.Failed;

                    case "--configure-recovery":
                    case "/configure-recovery":
                        return ServiceControl.ConfigureRecovery("QuaveRex")
                            ? (int)UpdateResult.NoUpdateAvailable
                            : (int)UpdateResult.Failed;

                    case "--help":
                    case "-h":
                    case "/?":
                        PrintUsage();
                        return (int)UpdateResult.NoUpdateAvailable;

                    // Any unknown argument stops the run before an update is attempted.
                    default:
                        UpdaterLog.Error("Unrecognised argument '" + args[i] + "'.");
                        PrintUsage();
                        return (int)UpdateResult.Failed;
                }
            }

            // Run from the staged copy so the binaries can be replaced in place.
            if (!relaunched && !options.DryRun)
            {
                int relaunchExitCode;
                // Skipped when --relaunched is present, which keeps a relaunched copy from
                // relaunching again, and on dry runs, which change no files. When TryRelaunch
                // reports success, its exit code becomes this process's result; otherwise the
                // update continues in this process.
                if (SelfRelaunch.TryRelaunch(args, out relaunchExitCode))
                {
                    return relaunchExitCode;
                }
            }

            bool createdNew;
            // initiallyOwned is granted only when this call creates the mutex, so createdNew also
            // tells whether this process holds it.
            using (var mutex = new Mutex(true, SingleInstanceMutex, out createdNew))
            {
                // Another instance already running is not treated as an error, so it maps to the
                // no-update code.
                if (!createdNew)
                {
                    UpdaterLog.Info("Another updater instance is already running; exiting.");
                    return (int)UpdateResult.NoUpdateAvailable;
                }

                try
                {
                    return (int)new Updater().Run(options);
                }
                finally
                {
                    // ReleaseMutex throws if the calling thread does not own the mutex. Swallowing
                    // that keeps a release failure from replacing Run's result or its exception.
                    try { mutex.ReleaseMutex(); } catch { }
                }
            }
        }

        private static void PrintUsage()
        {
            // The exit codes and registry values listed here are descriptive text only; nothing in
            // this method reads or enforces them.
            Console.WriteLine(@"BELNERIXUpdater - applies QuaveRex updates

  --check                 Check the manifest and update if a newer build is offered (default)
  --force                 Install the manifest version even if it is not newer
  --dry-run               Report what would happen without changing anything
  --manifest <url|path>   Override the configured manifest location
  --install-task [mins]   Register the Scheduled Task (default 60 minutes)
  --uninstall-task        Remove the Scheduled Task
  --configure-recovery    Set SCM restart-on-failure for the service

Configuration is read from HKLM\SOFTWARE\Talvolia\BELNERIXServiceSetup:
  UPDATEMANIFESTURL      https:// URL, UNC path, or local directory holding belnerix-update.json
  UPDATECERTTHUMBPRINT   optional Authenticode thumbprint the package must be signed with

Exit codes: 0 no update needed, 1 updated, 2 failed, 3 rolled back, 4 not configured.");
        }
    }
}
