using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using QuaveRex;
using Xunit;
using static BELNERIX.Tests.ApiStandIn;

namespace BELNERIX.Tests
{
    /// <summary>DataTransferJob runs against the API stand-in and a SQLite database read over ODBC.</summary>
    public class DataTransferTests
    {
        private const string TransactionQuery = "SELECT TranNo, CustomerCode, Amount, dtrandate FROM Transactions";

        private static readonly string SiteSql = File.ReadAllText(Path.Combine(Host.Stubs, "site.sql"));

        private static Task Run() => new DataTransferJob().Execute(null);

        [Fact]
        public async Task UploadStagesSendEveryRowInBatchesAndGoOnPastARejectedOne()
        {
            // 4,500 customers: the second batch of 2,000 holds one without a code, which the API refuses.
            string sql = SiteSql + "DELETE FROM Customers; WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 4500) "
                         + "INSERT INTO Customers SELECT CASE WHEN i = 2500 THEN NULL ELSE 'C' || i END, 'Name ' || i, 'Leeds' FROM n;";
            using (var api = new ApiStandIn(sql, Script("uploads", "2026-10-01",
                       Stage(1, "CUSTOMER", "SELECT CustomerCode, Name, City FROM Customers"),
                       Stage(2, "PRODUCT", "SELECT ProductCode, Description, Price FROM Products"))))
            {
                await Run();

                Assert.Equal(2500, api.Rows(31).Count);
                Assert.Equal(new[] { "C1", "C2000", "C4001", "C4500" }, new[] { 0, 1999, 2000, 2499 }.Select(i => (string)api.Rows(31)[i]["CustomerCode"]));
                Assert.Equal(new[] { "P10", "P11", "P12" }, api.Rows(32).Select(r => (string)r["ProductCode"]));

                var logs = api.Logs(35);
                Assert.Equal(new[] { 2000, 500 }, logs.Where(l => ((string)l["Description"]).StartsWith("Customer : ")).Select(l => (int)l["RecordCount"]));
                Assert.Contains(logs, l => (string)l["Description"] == "Total number of 2500 records inserted");
                var failures = api.Logs(36);
                Assert.Contains(failures, l => (string)l["Description"] == "Failed to save Customer data" && ((string)l["Message"]).Contains("Batch of 2000 row(s) rejected"));
                // A failed stage makes the run's summary a failure.
                Assert.Contains(failures, l => (int)l["Step"] == 100 && ((string)l["Message"]).Contains("Total  Customers 2500 records  inserted"));
            }
        }

        [Fact]
        public async Task TransactionsAreReadInThirtyDaySlicesAndTheNextRunStartsFromTheApisMaxDate()
        {
            // 2026-12-01, sixty days on, is where two slices meet: its row is read once.
            using (var api = new ApiStandIn(SiteSql, Script("watermark", "2026-10-02", Stage(3, "TRANSACTION", TransactionQuery, parameter2: "dtrandate"))))
            {
                await Run();

                var rows = api.Rows(33);
                Assert.Equal(new[] { "T1001", "T1002", "T1003", "T1004", "T1005", "T1006", "T1007", "T1008" }, rows.Select(r => (string)r["TranNo"]));
                Assert.Equal("20261005", (string)rows[0]["dtrandate"]);
                Assert.All(rows, r => Assert.Equal("107", (string)r["LTAG"]));
                // One batch a date.
                Assert.Equal(6, api.Logs(35).Count(l => ((string)l["Description"]).StartsWith("Transaction : ")));

                var slices = api.Logs(35).Select(l => Regex.Match((string)l["Description"], @"^Reading transactions (\S+) \.\. (\S+)")).Where(m => m.Success).ToList();
                Assert.Equal((int)Math.Ceiling((DateTime.UtcNow - new DateTime(2026, 10, 2)).TotalDays / 30), slices.Count);
                Assert.Equal("2026-10-02", slices[0].Groups[1].Value);
                Assert.All(slices, m => Assert.True((DateTime.Parse(m.Groups[2].Value) - DateTime.Parse(m.Groups[1].Value)).TotalDays <= 30));
                Assert.Equal("2026-12-10", (string)api.State["sites"][SiteToken]["scripts"][0]["MaxDate"]);

                // The next run, on a site whose culture has another calendar, still reads Gregorian dates.
                CultureInfo culture = CultureInfo.CurrentCulture;
                CultureInfo.CurrentCulture = new CultureInfo("th-TH");
                try
                {
                    await Run();
                }
                finally
                {
                    CultureInfo.CurrentCulture = culture;
                }
                Assert.Equal(9, api.Rows(33).Count);
                Assert.Equal("20261210", (string)api.Rows(33)[8]["dtrandate"]);
                Assert.Equal("T1008", (string)api.Rows(33)[8]["TranNo"]);
                Assert.Contains(api.Logs(35), l => ((string)l["Description"]).StartsWith("Reading transactions 2026-12-10 .. "));
            }
        }

        [Fact]
        public async Task DeleteAndReplaceLeavesTheApiWithTheSameRows()
        {
            int days = (DateTime.Today - new DateTime(2026, 11, 1)).Days;
            using (var api = new ApiStandIn(SiteSql, Script("replace", "2026-10-01",
                       Stage(3, "TRANSACTION", TransactionQuery, parameter2: "dtrandate", parameter4: days.ToString()))))
            {
                await Run();
                await Run();

                Assert.Equal(new[] { "T1004", "T1005", "T1006", "T1007", "T1008" }, api.Rows(33).Select(r => (string)r["TranNo"]));
                Assert.Contains(api.Logs(35), l => ((string)l["Description"]).StartsWith("Reading transactions 2026-11-01 .. "));
                Assert.Contains(api.Logs(35), l => ((string)l["Message"]).EndsWith("(delete-and-replace)"));
            }
        }

        [Fact]
        public async Task ARunOnceExportIsSentInPartsAndRemovedFromTheScript()
        {
            // About 600,000 characters of CSV: two parts of the API's 500,000.
            string sql = SiteSql + "CREATE TABLE Lines (Code TEXT, Text TEXT); WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 12000) "
                         + "INSERT INTO Lines SELECT 'L' || i, 'line text, padded out to fifty characters ' || i FROM n;";
            using (var api = new ApiStandIn(sql, Script("export", "2026-10-01", Stage(4, "EXPORT", "SELECT Code, Text FROM Lines", "lines", "yes"))))
            {
                await Run();
                await Run();

                var export = Assert.Single(api.State["exports"]);
                Assert.True((bool)export["Complete"]);
                Assert.Equal(2, (int)export["Parts"]);
                Assert.Equal("lines-1.csv", (string)export["FileName"]);
                string[] lines = ((string)export["Content"]).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(12001, lines.Length);
                Assert.Equal(1, lines.Count(l => l == "Code,Text"));
                Assert.Equal("L12000,\"line text, padded out to fifty characters 12000\"", lines[12000]);
                Assert.DoesNotContain("<Stage>4</Stage>", (string)api.State["sites"][SiteToken]["scripts"][0]["XMLScript"]);
            }
        }

        [Fact]
        public async Task AFailingScriptOrStageIsLoggedAndTheOthersStillRun()
        {
            long mark = Host.ServiceLogMark();
            using (var api = new ApiStandIn(SiteSql,
                       Script("badxml", "2026-10-01", "<ExportProcess><Stage>1</Stage>"),
                       Script("unknown", "2026-10-01", Stage(1, "INVOICE", "SELECT 1"), Stage(2, "PRODUCT", "SELECT ProductCode FROM Products")),
                       Script("nodate", "someday", Stage(1, "TRANSACTION", TransactionQuery, parameter2: "dtrandate")),
                       Script("badquery", "2026-10-01", Stage(1, "CUSTOMER", "SELECT CustomerCode FROM Nowhere")),
                       // The API refuses the 2026-10-20 batch: it has no TranNo.
                       Script("rejected", "2026-10-01", Stage(1, "TRANSACTION",
                           "SELECT CASE WHEN TranNo = 'T1003' THEN NULL ELSE TranNo END AS TranNo, dtrandate FROM Transactions", parameter2: "dtrandate")),
                       Script("good", "2026-10-01", Stage(1, "CUSTOMER", "SELECT CustomerCode, Name FROM Customers"))))
            {
                await Run();

                var failures = api.Logs(36).Select(l => (string)l["Description"]).ToList();
                Assert.Contains("Script 'badxml' could not be read - skipped", failures);
                Assert.Contains("Unknown stage type 'INVOICE' - stage skipped", failures);
                Assert.Contains("MaxDate could not be parsed", failures);
                Assert.Contains("Trans FAILED: MaxDate could not be parsed", failures);
                Assert.Contains("Failed to read Customers data from source", failures);
                Assert.Contains("Failed to save transaction data - stopping this stage", failures);
                Assert.Equal(new[] { "T1001", "T1002" }, api.Rows(33).Select(r => (string)r["TranNo"]));
                Assert.Equal(3, api.Rows(32).Count);
                Assert.Equal(4, api.Rows(31).Count);
                // The good script's summary is a log, not a failure, and each row reached the service's file too.
                Assert.Contains(api.Logs(35), l => (int)l["Step"] == 100 && (string)l["Description"] == "Data transfer of 'good' finished");
                string file = Host.ServiceLogSince(mark);
                Assert.Contains("FAILURE step 1 [unknown] Unknown stage type 'INVOICE' - stage skipped", file);
                Assert.Contains("LOG step 100 [good] Data transfer of 'good' finished", file);
            }
        }
    }
}
