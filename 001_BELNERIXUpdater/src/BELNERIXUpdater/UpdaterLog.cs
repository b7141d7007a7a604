using System;
using System.IO;

namespace BELNERIXUpdater
{
    /// <summary>
    /// Time-stamped lines in a daily file under the updater's own folder, echoed to the console.
    /// Logging never throws, so it cannot change the result of a run.
    /// </summary>
    internal static class UpdaterLog
    {
        private static readonly object Gate = new object();

        /// <summary>CommonApplicationData\Talvolia\BELNERIX\Updater; the package cache is its packages folder.</summary>
        public static readonly string LogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Talvolia", "BELNERIX", "Updater");

        public static void Info(string message)
        {
            Write("INFO", message, null);
        }

        public static void Warn(string message)
        {
            Write("WARN", message, null);
        }

        public static void Error(string message, Exception ex = null)
        {
            Write("ERROR", message, ex);
        }

        private static void Write(string level, string message, Exception ex)
        {
            DateTime now = DateTime.Now;
            string line = now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + message
                          + (ex == null ? string.Empty : " | " + ex.GetType().Name + ": " + ex.Message);
            try
            {
                Console.WriteLine(line);
            }
            catch
            {
            }

            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(LogDirectory);
                    File.AppendAllText(Path.Combine(LogDirectory, "updater-" + now.ToString("yyyyMMdd") + ".log"),
                        line + Environment.NewLine);
                }
            }
            catch
            {
                // A log that cannot be written is not a reason to fail the update.
            }
        }
    }
}
