/*
 * Runs a query through the stage context, turns the returned table into CSV text and posts it to
 * the server in numbered parts. If Parameter2 parses as true, it then asks the server to drop the
 * stage from the script. RunAsync reads the parameters and the data and hands the table to
 * SendAsync. SendAsync fills one buffer through AppendRow, AppendField and FormatValue, then
 * flushes it when it reaches the part size or when the rows run out. Each reply's ExportID goes
 * out with the next part, so the parts must be posted one after another. Each failure the code
 * checks for is logged and ends in a false result.
 */
using QuaveRex.DataHelper;
using QuaveRex.Helper;
using QuaveRex.Model;
using QuaveRex.Script;
using QuaveRex.ViewModel;
using System;
using System.Data;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;

namespace QuaveRex.Stages
{
    // Reads a SELECT from the same connection a BELNERIX query stage uses and sends the result to the server as CSV.
    //
    // The file travels in parts of about 500,000 characters through API 220. The header row is written once,
    // at the start of the first part.
    internal static class ExportStage
    {
        /// <summary>
        /// This is a threshold checked after a whole row is appended, so a part can run past it by
        /// up to one row; the buffer gets 4096 extra characters of starting capacity for that
        /// overrun.
        /// </summary>
        private const int PartChars = 500000;                   // one API 220 part
        /// <summary>
        /// Checked against the running total before each part is posted. Every part except the last
        /// holds at least 500,000 characters, so at most 100 parts go out before the check stops
        /// the export.
        /// </summary>
        private const long MaxExportChars = 50L * 1000 * 1000;  // a whole export; past this it is no longer sent in full

        internal static async Task<bool> RunAsync(StageContext ctx, ExportProcess item, XmlNodeDataVM node, int step, DateTime now)
        {
            string query = item.Command;
            // With Parameter1 empty at step 3, the name becomes "stage3". The name labels every
            // log entry and is sent as ScriptName with each part.
            string name = string.IsNullOrWhiteSpace(node.Parameter1) ? "stage" + step : node.Parameter1.Trim();
            // Parsed before the query check, so that every later path, including a failed send,
            // knows whether the stage runs once.
            bool runOnce = ScriptValues.ParseBoolean(node.Parameter2, ctx.Client, step, "EXPORT Parameter2");

            if (string.IsNullOrWhiteSpace(query))
            {
                SWLogHelper.AddFailure(ctx.Client, step, "Export '" + name + "': no SELECT in Command", now,
                    "An export stage needs the query to run in its Command element.");
                return false;
            }

            SWLogHelper.AddLog(ctx.Client, step, "Export '" + name + "': reading", DateTime.UtcNow, 0, "Query: " + query);

            CallResult<DataTable> fetch = await ctx.FetchAsync(query).ConfigureAwait(false);
            if (!fetch.Result)
            {
                SWLogHelper.AddFailure(ctx.Client, step, "Export '" + name + "': failed to read from source", now,
                    "Query: " + query + Environment.NewLine + "Error: " + fetch.Message);
                return false;
            }
            // A null table is treated as empty, so the header row is still sent as a single final
            // part.
            DataTable data = fetch.Data ?? new DataTable();

            SendResult sent = await SendAsync(ctx, data, name, step).ConfigureAwait(false);
            // A null result means SendAsync has already logged why, so nothing more is logged
            // here.
            if (sent == null)
            {
                return false;
            }
            SWLogHelper.AddLog(ctx.Client, step, "Export '" + name + "': " + data.Rows.Count + " rows sent as " + sent.FileName, now, data.Rows.Count,
                "Export " + sent.ExportID + ", " + sent.Parts + " part(s), " + sent.Chars + " characters." + Environment.NewLine +
                "Query: " + query);
            ctx.TotalJob.Message += "Export " + name + ": " + data.Rows.Count + " rows (" + sent.FileName + ")" + Environment.NewLine;

            // Removal is only asked for after every part was accepted. If removal fails, the stage
            // reports false even though the data reached the server.
            if (!runOnce)
            {
                return true;
            }
            return await RemoveStageAsync(ctx, step, name).ConfigureAwait(false);
        }

        // Frames the CSV and sends it in parts. A row is never split, so every part holds whole rows.
        private static async Task<SendResult> SendAsync(StageContext ctx, DataTable data, string name, int step)
        {
            SendResult result = new SendResult();
            StringBuilder buffer = new StringBuilder(PartChars + 4096);
            // Null on the first part; after that it holds the ID from the latest reply, so the
            // server can join the later parts to the same export.
            int? exportID = null;

            AppendRow(buffer, data.Columns, c => data.Columns[c].ColumnName);
            // The loop runs one step past the last row, so the final flush goes through the same
            // code as a size flush. With zero rows it runs once and sends only the header, marked
            // Final.
            for (int i = 0; i <= data.Rows.Count; i++)
            {
                bool last = i == data.Rows.Count;
                if (!last)
                {
                    DataRow row = data.Rows[i];
                    AppendRow(buffer, data.Columns, c => FormatValue(row[c]));
                }
                // The size is tested only after a row is complete, which keeps each row whole
                // within its part.
                if (last || buffer.Length >= PartChars)
                {
                    result.Chars += buffer.Length;
                    if (result.Chars > MaxExportChars)
                    {
                        SWLogHelper.AddFailure(ctx.Client, step, "Export '" + name + "': larger than 50 MB - not sent in full", DateTime.UtcNow,
                            "Stopped after " + i + " of " + data.Rows.Count + " rows. Narrow the SELECT with a WHERE clause or fewer columns. " +
                            "The parts already sent show as incomplete.");
                        return null;
                    }
                    result.Parts++;

                    // Rows is the table's full row count and is the same in every part, not the
                    // count in this part.
                    var body = new { ExportID = exportID, ScriptName = name, Step = step, Part = result.Parts, Final = last, Rows = data.Rows.Count, InfoText = buffer.ToString() };
                    Result<SaveResult> reply = await BELNERIXDataHelper<SaveResult>.Post("/api/BELNERIX/220/?Token=" + ctx.Token, body).ConfigureAwait(false);
                    DataRow info = reply.Data != null && reply.Data.Rows.Count > 0 ? reply.Data.Rows[0] : null;
                    // A part counts as accepted only if the reply succeeds and its first row holds
                    // an ExportID that parses as an integer.
                    if (!reply.IsSuccess || info == null || !int.TryParse(Convert.ToString(info["ExportID"]), out int id))
                    {
                        SWLogHelper.AddFailure(ctx.Client, step, "Export '" + name + "': part " + result.Parts + " was not accepted", DateTime.UtcNow,
                            (string.IsNullOrEmpty(reply.Message) ? "No ExportID in the reply" : reply.Message) + Environment.NewLine +
                            "Parts sent before it show as an incomplete export on the server.");
                        return null;
                    }

                    exportID = id;
                    result.ExportID = id;
                    result.FileName = Convert.ToString(info["FileName"]);
                    // The buffer is cleared only after the part is accepted, so the next part
                    // starts empty and does not repeat the header.
                    buffer.Clear();
                }
            }
            return result;
        }

        // Asks the server to take this stage out of the script, so that the next run does not export again.
        private static async Task<bool> RemoveStageAsync(StageContext ctx, int step, string name)
        {
            var body = new { };
            // This call uses the script token instead of the export token, and the step number
            // names the stage to remove.
            Result<SaveResult> r = await BELNERIXDataHelper<SaveResult>.Post("/api/BELNERIX/221/?Token=" + ctx.ScriptToken + "&Para1=" + step, body).ConfigureAwait(false);
            DataRow info = r.Data != null && r.Data.Rows.Count > 0 ? r.Data.Rows[0] : null;
            // Removal counts as confirmed only when the reply's Removed column reads exactly "1".
            if (r.IsSuccess && info != null && Convert.ToString(info["Removed"]) == "1")
            {
                SWLogHelper.AddLog(ctx.Client, step, "Export '" + name + "': stage " + step + " removed from the script (run once)", DateTime.UtcNow, 0,
                    "Parameter2 asked for this stage to run once.");
                return true;
            }
            SWLogHelper.AddFailure(ctx.Client, step, "Export '" + name + "': exported, but stage " + step + " could not be removed from the script", DateTime.UtcNow,
                (string.IsNullOrEmpty(r.Message) ? "The server did not confirm the removal" : r.Message) + Environment.NewLine +
                "Remove the stage on the Connect page, or it will export again on the next run.");
            return false;
        }

        /// <summary>
        /// The callback gets the column index, so the same routine writes both the header names and
        /// the data values. Each row ends in CRLF.
        /// </summary>
        private static void AppendRow(StringBuilder buffer, DataColumnCollection columns, Func<int, string> value)
        {
            for (int c = 0; c < columns.Count; c++)
            {
                if (c > 0)
                {
                    buffer.Append(',');
                }
                AppendField(buffer, value(c));
            }
            buffer.Append("\r\n");
        }

        private static void AppendField(StringBuilder buffer, string text)
        {
            // Null and empty text both leave an empty, unquoted field, so a database null and an
            // empty string look the same in the file.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // A field with a leading space is quoted so the space is kept.
            if (text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 && text[0] != ' ')
            {
                buffer.Append(text);
                return;
            }
            // Embedded quotes are doubled inside the surrounding quotes: a"b becomes "a""b".
            buffer.Append('"').Append(text.Replace("\"", "\"\"")).Append('"');
        }

        // The one formatting spot every query goes through. Dates and numbers use the invariant culture,
        // and trailing spaces are removed.
        private static string FormatValue(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return string.Empty;
            }
            if (value is DateTime dateTime)
            {
                // A value with no time of day is written as a date only. Any other value gets
                // hours, minutes and seconds, and fractions of a second are dropped.
                return dateTime.TimeOfDay == TimeSpan.Zero
                    ? dateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            // A binary column is written as Base64.
            if (value is byte[] binary)
            {
                return Convert.ToBase64String(binary);
            }
            // The invariant provider keeps a decimal comma from becoming a field separator.
            string text = value is IFormattable number
                ? number.ToString(null, CultureInfo.InvariantCulture)
                : value.ToString();
            // Only trailing spaces are trimmed; "ab  " becomes "ab". Leading spaces stay, and
            // AppendField then quotes the field.
            return text.TrimEnd(' ');
        }

        /// <summary>
        /// Totals gathered across all parts. ExportID and FileName come from the latest accepted
        /// reply.
        /// </summary>
        private sealed class SendResult
        {
            public int ExportID;
            public string FileName;
            public int Parts;
            public long Chars;
        }
    }
}
