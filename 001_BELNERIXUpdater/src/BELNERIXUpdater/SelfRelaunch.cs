using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BELNERIXUpdater
{
    /// <summary>
    /// Reruns the updater from a copy of its own folder, so the install can replace the files it
    /// was started from.
    /// </summary>
    internal static class SelfRelaunch
    {
        public static bool TryRelaunch(string[] args, out int exitCode)
        {
            exitCode = (int)UpdateResult.Failed;
            try
            {
                string exe = Assembly.GetExecutingAssembly().Location;
                string runDirectory = Path.Combine(UpdaterLog.LogDirectory, "run");
                Directory.CreateDirectory(runDirectory);

                foreach (string file in Directory.GetFiles(Path.GetDirectoryName(exe)))
                {
                    File.Copy(file, Path.Combine(runDirectory, Path.GetFileName(file)), overwrite: true);
                }

                string arguments = string.Join(" ", args.Concat(new[] { "--relaunched" }).Select(Quote));
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(runDirectory, Path.GetFileName(exe)), arguments);
                psi.UseShellExecute = false;
                psi.WorkingDirectory = runDirectory;

                using (Process proc = Process.Start(psi))
                {
                    proc.WaitForExit();
                    exitCode = proc.ExitCode;
                }
                return true;
            }
            catch (Exception ex)
            {
                UpdaterLog.Warn("Could not rerun from a staged copy (" + ex.Message + "); running in place.");
                return false;
            }
        }

        private static string Quote(string arg)
        {
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
                return arg;
            return "\"" + arg.Replace("\"", "\\\"") + "\"";
        }
    }
}
