using QuaveRex.DataHelper;
using QuaveRex.Model;
using System;
using System.Globalization;
using System.IO;

namespace QuaveRex.Helper
{
    /// <summary>The service's log: one line a row in a daily file under CommonApplicationData, and,
    /// for a row about a client's script, the same row posted to the API (35 for a log, 36 for a
    /// failure). Logging never throws; a row the API did not take stays in the file.</summary>
    public static class SWLogHelper
    {
        private static readonly string registeryPath = @"SOFTWARE\Talvolia\BELNERIXServiceSetup";
        private static readonly object Gate = new object();

        public static readonly string LogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Talvolia", "BELNERIX", "Logs");

        public static void AddLog(ClientInfo clientInfo, int step, string description, DateTime start, int recordCount, string message)
        {
            Write(clientInfo, 35, "LOG", Build(step, description, start, recordCount, message));
        }

        public static void AddLog(ClientInfo clientInfo, int step, string description, DateTime start, Exception ex)
        {
            Write(clientInfo, 35, "LOG", Build(step, description, start, 0, ex == null ? string.Empty : ex.ToString()));
        }

        public static void AddFailure(ClientInfo clientInfo, int step, string description, DateTime start, string message)
        {
            Write(clientInfo, 36, "FAILURE", Build(step, description, start, 0, message));
        }

        private static LogInfo Build(int step, string description, DateTime start, int recordCount, string message)
        {
            return new LogInfo
            {
                Step = step,
                Start = start.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                End = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                RecordCount = recordCount,
                Description = description,
                Message = message
            };
        }

        private static void Write(ClientInfo clientInfo, int route, string kind, LogInfo log)
        {
            AppendLine(kind + " step " + log.Step + (clientInfo == null ? string.Empty : " [" + clientInfo.Description + "]")
                + " " + log.Description + " | records " + log.RecordCount + " | " + log.Message);
            if (clientInfo == null)
            {
                return;
            }
            try
            {
                string token = RegistryHelper.ReadRegistryKey<string>("SWOTAPITOKEN", registeryPath);
                Result<SaveResult> posted = BELNERIXDataHelper<SaveResult>.Post("api/BELNERIX/" + route + "/?Token=" + token, log).GetAwaiter().GetResult();
                if (!posted.IsSuccess)
                {
                    AppendLine("FAILURE step " + log.Step + " the API did not take the row above: " + posted.Message);
                }
            }
            catch (Exception ex)
            {
                AppendLine("FAILURE step " + log.Step + " the API did not take the row above: " + ex.Message);
            }
        }

        private static void AppendLine(string text)
        {
            try
            {
                DateTime now = DateTime.Now;
                lock (Gate)
                {
                    Directory.CreateDirectory(LogDirectory);
                    File.AppendAllText(Path.Combine(LogDirectory, "QuaveRex-" + now.ToString("yyyyMMdd") + ".log"),
                        now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text.Replace("\r\n", " / ").Replace("\n", " / ") + Environment.NewLine);
                }
            }
            catch
            {
                // A log that cannot be written must not stop the service.
            }
        }
    }
}
