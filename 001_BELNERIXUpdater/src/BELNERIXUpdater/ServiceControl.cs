using System;
using System.Diagnostics;
using System.Globalization;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;

namespace BELNERIXUpdater
{
    /// <summary>
    /// Drives the service control manager through sc.exe and reads its answers.
    /// </summary>
    internal static class ServiceControl
    {
        private static readonly TimeSpan ToolTimeout = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

        public static bool Exists(string name)
        {
            string output;
            return Run("sc.exe", "query " + name, out output) == 0;
        }

        /// <summary>The state sc query reports, or null when it cannot be read.</summary>
        public static ServiceControllerStatus? GetStatus(string name)
        {
            int? state = ReadNumber("query " + name, "STATE");
            return state.HasValue ? (ServiceControllerStatus)state.Value : (ServiceControllerStatus?)null;
        }

        public static ServiceStartMode? GetStartType(string name)
        {
            int? startType = ReadNumber("qc " + name, "START_TYPE");
            return startType.HasValue ? (ServiceStartMode)startType.Value : (ServiceStartMode?)null;
        }

        public static bool Start(string name, TimeSpan timeout)
        {
            if (GetStatus(name) == ServiceControllerStatus.Running)
                return true;

            string output;
            int code = Run("sc.exe", "start " + name, out output);
            if (code != 0 && GetStatus(name) != ServiceControllerStatus.Running)
            {
                UpdaterLog.Error("sc start " + name + " failed with exit code " + code + ": " + output.Trim());
                return false;
            }

            return WaitForStatus(name, ServiceControllerStatus.Running, timeout);
        }

        public static bool Stop(string name, TimeSpan timeout)
        {
            if (GetStatus(name) == ServiceControllerStatus.Stopped)
                return true;

            string output;
            Run("sc.exe", "stop " + name, out output);
            return WaitForStatus(name, ServiceControllerStatus.Stopped, timeout);
        }

        /// <summary>Restart the service a minute after each of its first three failures in a day.</summary>
        public static bool ConfigureRecovery(string name)
        {
            string output;
            int code = Run("sc.exe", "failure " + name
                + " reset= 86400 actions= restart/60000/restart/60000/restart/60000", out output);
            if (code == 0)
            {
                UpdaterLog.Info("Recovery actions set for " + name + ".");
                return true;
            }

            UpdaterLog.Error("Could not set the recovery actions for " + name + " (sc exit code " + code + "): " + output.Trim());
            return false;
        }

        /// <summary>The file version of the binary the service is registered with; null when unknown.</summary>
        public static Version GetInstalledVersion(string name)
        {
            try
            {
                string output;
                if (Run("sc.exe", "qc " + name, out output) != 0)
                    return null;

                Match match = Regex.Match(output, @"BINARY_PATH_NAME\s*:\s*(.+)");
                if (!match.Success)
                    return null;

                string path = match.Groups[1].Value.Trim().Trim('"');
                Version version;
                return Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out version) ? version : null;
            }
            catch (Exception ex)
            {
                UpdaterLog.Warn("Could not read the installed version of " + name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>Runs a tool with its output read, the way RunMsi runs msiexec; -1 when it cannot run.</summary>
        internal static int Run(string fileName, string arguments, out string output)
        {
            output = string.Empty;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(fileName, arguments);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;

                using (Process proc = Process.Start(psi))
                {
                    var error = proc.StandardError.ReadToEndAsync();
                    output = proc.StandardOutput.ReadToEnd();
                    if (!proc.WaitForExit((int)ToolTimeout.TotalMilliseconds))
                    {
                        try { proc.Kill(); } catch { }
                        UpdaterLog.Error(fileName + " " + arguments + " did not finish in time.");
                        return -1;
                    }

                    output += error.Result;
                    return proc.ExitCode;
                }
            }
            catch (Exception ex)
            {
                UpdaterLog.Error("Could not run " + fileName, ex);
                return -1;
            }
        }

        private static bool WaitForStatus(string name, ServiceControllerStatus wanted, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                if (GetStatus(name) == wanted)
                    return true;
                if (DateTime.UtcNow >= deadline)
                    return false;
                Thread.Sleep(PollInterval);
            }
        }

        /// <summary>The number after "FIELD :" in what sc answers; null when sc fails or does not say.</summary>
        private static int? ReadNumber(string arguments, string field)
        {
            string output;
            if (Run("sc.exe", arguments, out output) != 0)
                return null;

            int value;
            Match match = Regex.Match(output, field + @"\s*:\s*(\d+)");
            return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                ? value
                : (int?)null;
        }
    }
}
