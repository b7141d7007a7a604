using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BELNERIX.Tests
{
    /// <summary>The BELNERIX API stand-in, started from a seed of the test's own, and the in-process
    /// registry pointing the service's classes at it.</summary>
    internal sealed class ApiStandIn : IDisposable
    {
        public const string SiteToken = "SITE-TEST-TOKEN";
        internal static readonly int Port = FreePort();
        private readonly string folder = Path.Combine(Path.GetTempPath(), "belnerix-api-" + Guid.NewGuid().ToString("N"));
        private readonly Process process;

        /// <summary>Starts the stand-in with one site whose scripts read a SQLite database built from <paramref name="sql"/>.</summary>
        public ApiStandIn(string sql, params object[] scripts)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "site.sql"), sql);
            var seed = new
            {
                database_sql = "site.sql",
                required = new Dictionary<string, string[]> { { "31", new[] { "CustomerCode" } }, { "32", new[] { "ProductCode" } }, { "33", new[] { "TranNo", "dtrandate" } } },
                sites = new Dictionary<string, object> { { SiteToken, new { scripts } } }
            };
            File.WriteAllText(Path.Combine(folder, "seed.json"), JsonConvert.SerializeObject(seed));
            process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Host.Stubs, "belnerix_api.py") + "\" --port " + Port
                + " --seed seed.json --state state.json --database site.db") { UseShellExecute = false, WorkingDirectory = folder });

            for (var waited = Stopwatch.StartNew(); ; Thread.Sleep(100))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port)) break;
                }
                catch (SocketException) when (waited.Elapsed.TotalSeconds < 20)
                {
                }
            }
            InProcess.SetSetup("SWOTAPIBASEURL", "http://127.0.0.1:" + Port + "/");
            InProcess.SetSetup("SWOTAPITOKEN", SiteToken);
        }

        /// <summary>A script's ClientInfo row: an ODBC source, its MaxDate and its stages.</summary>
        public static object Script(string description, string maxDate, params string[] stages)
        {
            return new
            {
                Description = description,
                Parameter1 = "ODBC",
                Parameter2 = "Driver=SQLite3;Database={database}",
                Token = "SCRIPT-" + description,
                MaxDate = maxDate,
                XMLScript = "<BELNERIX>" + string.Concat(stages) + "</BELNERIX>"
            };
        }

        public static string Stage(int stage, string type, string command, string parameter1 = null, string parameter2 = null, string parameter4 = null)
        {
            return "<ExportProcess><Stage>" + stage + "</Stage><Type>" + type + "</Type><Command>" + WebUtility.HtmlEncode(command) + "</Command>"
                   + (parameter1 == null ? "" : "<Parameter1>" + parameter1 + "</Parameter1>")
                   + (parameter2 == null ? "" : "<Parameter2>" + parameter2 + "</Parameter2>")
                   + (parameter4 == null ? "" : "<Parameter4>" + parameter4 + "</Parameter4>")
                   + "</ExportProcess>";
        }

        public JObject State => JObject.Parse(File.ReadAllText(Path.Combine(folder, "state.json")));

        public JArray Rows(int route) => (JArray)State["sites"][SiteToken]["rows"]?[route.ToString()] ?? new JArray();

        public List<JToken> Logs(int route) => State["logs"].Where(l => (int)l["Route"] == route).ToList();

        public void Dispose()
        {
            try { process.Kill(); process.WaitForExit(); } catch { }
            try { Directory.Delete(folder, true); } catch { }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
