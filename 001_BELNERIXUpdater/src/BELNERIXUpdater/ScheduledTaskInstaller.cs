using System.Reflection;

namespace BELNERIXUpdater
{
    /// <summary>
    /// Registers and removes the Scheduled Task that runs this updater with --check.
    /// </summary>
    internal static class ScheduledTaskInstaller
    {
        private const string TaskName = "BELNERIX Updater";

        public static bool Install(int minutes)
        {
            string exe = Assembly.GetExecutingAssembly().Location;
            string output;
            int code = ServiceControl.Run("schtasks.exe", "/Create /F /TN \"" + TaskName + "\" /SC MINUTE /MO " + minutes
                + " /RU SYSTEM /RL HIGHEST /TR \"\\\"" + exe + "\\\" --check\"", out output);
            if (code == 0)
            {
                UpdaterLog.Info("Scheduled Task '" + TaskName + "' registered to run every " + minutes + " minute(s).");
                return true;
            }

            UpdaterLog.Error("Could not register the Scheduled Task '" + TaskName + "' (schtasks exit code " + code + "): " + output.Trim());
            return false;
        }

        public static bool Uninstall()
        {
            string output;
            int code = ServiceControl.Run("schtasks.exe", "/Delete /F /TN \"" + TaskName + "\"", out output);
            if (code == 0)
            {
                UpdaterLog.Info("Scheduled Task '" + TaskName + "' removed.");
                return true;
            }

            UpdaterLog.Error("Could not remove the Scheduled Task '" + TaskName + "' (schtasks exit code " + code + "): " + output.Trim());
            return false;
        }
    }
}
