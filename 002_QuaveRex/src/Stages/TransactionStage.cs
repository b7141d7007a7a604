using QuaveRex.Data;
using QuaveRex.DataHelper;
using QuaveRex.Helper;
using QuaveRex.Model;
using QuaveRex.Script;
using QuaveRex.ViewModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading.Tasks;

namespace QuaveRex.Stages
{
    /// <summary>Transaction stage - two modes:
    ///
    /// WATERMARK - rows from the client's MaxDate up to now, read in chained
    /// slices of at most <see cref="BelnerixConfig.TransactionWindowDays"/> days and
    /// uploaded slice by slice. A pending service update stops the loop before
    /// the next slice.
    ///
    /// DELETE-AND-REPLACE (Parameter4 set) - the online service is asked for the
    /// boundary date (49, Para2=1), the source is read from that date to now, the
    /// delete is committed (49, Para3=boundary) and the rows are then uploaded.</summary>
    internal static class TransactionStage
    {
        /// <summary>Ranged read over one date slice, already normalised
        /// (dates as yyyyMMdd, LTAG='107') and split into upload batches.</summary>
        private sealed class WindowRead
        {
            public List<DataTable> Batches;
            public string Query;
        }

        /// <summary>One date window of a Transaction read.</summary>
        private struct DateSlice
        {
            public DateTime Start;
            public DateTime End;

            public string Describe()
            {
                return Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " .. " + End.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Runs the Transaction stage. Parameter1 is the batch splitter
        /// (an int above 0 = batches of that many rows, otherwise split by date),
        /// Parameter2 the date field, Parameter3 the date type (a "GT" prefix uses
        /// inclusive comparisons and orders by the date field), and a non-blank
        /// Parameter4 switches to delete-and-replace for that option.
        /// Returns false on a failed read, commit or upload.</summary>
        internal static async Task<bool> RunAsync(StageContext ctx, ExportProcess item, XmlNodeDataVM node, int step, DateTime now)
        {
            // MaxDate is the watermark. It must parse before anything is previewed, read or
            // deleted in either mode.
            if(!ScriptValues.TryParseDate(ctx.Client.MaxDate, out DateTime from))
            {
                SWLogHelper.AddFailure(ctx.Client, step, "MaxDate could not be parsed", now, "MaxDate was '" + (ctx.Client.MaxDate ?? "(null)") + "'");
                ctx.TransactionSummary = "Trans FAILED: MaxDate could not be parsed";
                return false;
            }
            // The upper bound of the read is this UTC moment. The passed-in now only stamps log
            // rows.
            DateTime currentDate = DateTime.UtcNow;
            string dateField = node.Parameter2;
            string dateType = node.Parameter3 ?? string.Empty;
            string deleteDates = node.Parameter4;
            string splitNo = node.Parameter1;

            if(!string.IsNullOrEmpty(deleteDates))
            {
                DateTime? boundary = await PreviewDeleteBoundaryAsync(ctx, deleteDates, step, now).ConfigureAwait(false);
                if(!boundary.HasValue)
                {
                    ctx.TransactionSummary = "Trans FAILED: delete-dates preview for option " + deleteDates.Trim();
                    return false;
                }

                // This window starts at the service's boundary, not at the client's MaxDate, and
                // is read in one piece rather than sliced.
                DateSlice deleteWindow = new DateSlice { Start = boundary.Value, End = currentDate };
                // The read runs before the commit, so a failed read leaves the service's data
                // untouched.
                WindowRead readDeleteWindow = await ReadTransactionWindowAsync(ctx, item, dateField, dateType, splitNo, deleteWindow, step, now, string.Empty).ConfigureAwait(false);
                if(readDeleteWindow == null)
                {
                    ctx.TransactionSummary = "Trans " + deleteWindow.Describe() + " (delete-and-replace) FAILED reading from source";
                    return false;
                }
                // The commit comes only after a successful read. Once it is committed, a failed
                // upload returns false with the deleted range only partly re-sent.
                if (!await CommitDeleteAsync(ctx, deleteDates, boundary.Value, step, now).ConfigureAwait(false))
                {
                    ctx.TransactionSummary = "Trans " + deleteWindow.Describe() + " (delete-and-replace) FAILED committing the delete";
                    return false;
                }

                UploadOutcome outcomeDeleteReplaceMode = await UploadTransactionBatchesAsync(ctx, readDeleteWindow.Batches, step).ConfigureAwait(false);
                SWLogHelper.AddLog(ctx.Client, step, "Total number of " + outcomeDeleteReplaceMode.TotalRecords.ToString() + " records inserted", now, outcomeDeleteReplaceMode.TotalRecords, "Total transaction " + outcomeDeleteReplaceMode.TotalRecords.ToString() + " records inserted for " + deleteWindow.Describe() + " (delete-and-replace)");
                ctx.TransactionSummary = "Trans " + deleteWindow.Describe() + " (delete-and-replace): " + outcomeDeleteReplaceMode.TotalRecords.ToString() + " records" + (outcomeDeleteReplaceMode.Succeeded ? "" : ", FAILED uploading");
                ctx.TotalJob.Message += "Tran window: " + deleteWindow.Describe() + " (delete-and-replace)" + Environment.NewLine + "Tran Select Statment: " + readDeleteWindow.Query + Environment.NewLine + "Total  Trans " + outcomeDeleteReplaceMode.TotalRecords.ToString() + " records  inserted" + Environment.NewLine;
                // Step is set to 199 whatever the upload outcome; failure is carried by the return
                // value.
                ctx.TotalJob.Step = 199;
                return outcomeDeleteReplaceMode.Succeeded;
            }

            // BuildDateSlices always returns at least one slice, so slices[0] and the last slice
            // always exist.
            List<DateSlice> slices = BuildDateSlices(from, currentDate, BelnerixConfig.TransactionWindowDays);

            // This spans from the first slice's start to the last slice's end, which is
            // from..currentDate.
            string windowText = new DateSlice { Start = slices[0].Start, End = slices[slices.Count - 1].End }.Describe();
            UploadOutcome outcome = new UploadOutcome { Succeeded = true };
            string lastQuery = string.Empty;
            for(int i = 0; i < slices.Count; i++)
            {
                DateSlice window = slices[i];
                string sliceLabel = "slice " + (i + 1).ToString() + "/" + slices.Count.ToString();

                // A requested service update stops the chain before the next slice;
                // slices already uploaded are kept.
                if(UpdateCoordinator.DrainRequested)
                {
                    // The log text says the next run resumes from MaxDate; this method does not
                    // move MaxDate itself.
                    SWLogHelper.AddLog(ctx.Client, step, "Service update pending - stopping at " + window.Describe(), now, 0, "Transaction window partially read; the run after the update resumes from the current MaxDate.");
                    ctx.TransactionSummary = "Trans " + windowText + ": stopped for update at " + sliceLabel + " (" + window.Describe() + "), " + outcome.TotalRecords.ToString() + " records before it";
                    // This breaks rather than returns, so the total is still logged and a stop
                    // counts as success when every earlier slice uploaded.
                    break;
                }

                WindowRead read = await ReadTransactionWindowAsync(ctx, item, dateField, dateType, splitNo, window, step, now, " (" + sliceLabel + ")").ConfigureAwait(false);
                if(read == null)
                {
                    ctx.TransactionSummary = "Trans " + windowText + ": FAILED reading " + sliceLabel + " (" + window.Describe() + "), " + outcome.TotalRecords.ToString() + " records before it";
                    // Slices uploaded before this one stay uploaded; nothing here rolls them back.
                    return false;
                }
                lastQuery = read.Query;

                UploadOutcome sliceOutcome = await UploadTransactionBatchesAsync(ctx, read.Batches, step).ConfigureAwait(false);
                // The count is added before the failure check, so the summary includes rows
                // confirmed within the failing slice.
                outcome.TotalRecords += sliceOutcome.TotalRecords;
                if(!sliceOutcome.Succeeded)
                {
                    outcome.Succeeded = false;
                    ctx.TransactionSummary = "Trans " + windowText + ": FAILED uploading " + sliceLabel + " (" + window.Describe() + "), " + outcome.TotalRecords.ToString() + " records before it";
                    return false;
                }
            }

            SWLogHelper.AddLog(ctx.Client, step, "Total number of " + outcome.TotalRecords.ToString() + " records inserted", now, outcome.TotalRecords, "Total transaction " + outcome.TotalRecords.ToString() + " records inserted over " + slices.Count.ToString() + " window slice(s): " + windowText);
            // This relies on TransactionSummary being null on entry. Text set earlier would
            // survive a completed run.
            if(ctx.TransactionSummary == null) // a stopped run has already described itself
            {
                ctx.TransactionSummary = "Trans " + windowText + ": " + outcome.TotalRecords.ToString() + " records in " + slices.Count.ToString() + " slice(s)";
            }
            // Only the last slice's query is kept here; each slice's query is in its own log row.
            ctx.TotalJob.Message += "Tran window: " + windowText + " in " + slices.Count.ToString() + " slice(s)" + Environment.NewLine + "Tran Select Statment (last slice; every slice's query is its own 'Reading transactions' row): " + lastQuery + Environment.NewLine + "Total  Trans " + outcome.TotalRecords.ToString() + " records  inserted" + Environment.NewLine;
            ctx.TotalJob.Step = 199;
            return outcome.Succeeded;
        }

        /// <summary>Uploads one read's batches to /api/BELNERIX/33 in order, stopping
        /// at the first failed batch so no later batch is sent.</summary>
        private static async Task<UploadOutcome> UploadTransactionBatchesAsync(StageContext ctx, List<DataTable> transactionData, int step)
        {
            UploadOutcome outcome = new UploadOutcome { Succeeded = true };
            foreach(DataTable tranData in transactionData)
            {
                // Zero-row tables are skipped and never POSTed.
                if(tranData.Rows.Count == 0)
                {
                    continue;
                }
                DateTime batchStart = DateTime.UtcNow;
                ClientInfoVM uploadReturnData = await UploadApi.PostAsync("api/BELNERIX/33/?Token=" + ctx.Token, tranData, ctx.Client).ConfigureAwait(false);
                if(!uploadReturnData.IsSuccess)
                {
                    // Returning here, unlike UploadStage's loop, keeps every later batch of this
                    // read unsent. TotalRecords keeps only the rows confirmed before this batch.
                    SWLogHelper.AddFailure(ctx.Client, step, "Failed to save transaction data - stopping this stage", batchStart, "Batch of " + tranData.Rows.Count.ToString() + " row(s) rejected; later batches were NOT sent, so the watermark cannot step over this one." + Environment.NewLine + "First Record:" + Environment.NewLine + UploadApi.DescribeFirstRow(tranData));
                    outcome.Succeeded = false;
                    return outcome;
                }
                // The service's RecordsInput is counted, not the batch's own row count.
                outcome.TotalRecords += uploadReturnData.RecordsInput;
                SWLogHelper.AddLog(ctx.Client, step, "Transaction : " + uploadReturnData.RecordsInput.ToString() + " records inserted ", batchStart, uploadReturnData.RecordsInput, "Transaction data successfully inserted" + "\r\n" + "First Record:" + "\r\n" + UploadApi.DescribeFirstRow(tranData));
            }
            return outcome;
        }

        /// <summary>Reads one date window from the source, normalises its dates
        /// (yyyyMMdd, LTAG='107') and splits it into upload batches. sliceLabel
        /// suffixes the read's log row. Returns null on a failed query build, a
        /// failed read or an unusable date (all already logged).</summary>
        private static async Task<WindowRead> ReadTransactionWindowAsync(StageContext ctx, ExportProcess item, string dateField, string dateType, string splitNo, DateSlice window, int step, DateTime now, string sliceLabel)
        {
            if (!TryBuildTransactionQuery(ctx, item, dateField, dateType, window.Start, window.End, step, out string query))
            {
                return null;
            }
            SWLogHelper.AddLog(ctx.Client, step, "Reading transactions " + window.Describe() + sliceLabel, DateTime.UtcNow, 0, "Query: " + query);
            CallResult<DataTable> result = await ctx.FetchAsync(query).ConfigureAwait(false);
            if(!result.Result)
            {
                SWLogHelper.AddFailure(ctx.Client, step, "Failed to read Trans data from source for " + window.Describe(), now, "Query: " + query + Environment.NewLine + "Error: " + result.Message);
                return null;
            }
            DataTable tranDataTable = result.Data;
            // Dates are normalised before the split; the rewritten dtrandate
            // column ends up as the table's last column.
            if(tranDataTable.Rows.Count > 0 && !NormaliseTransactionDates(ctx.Client, tranDataTable, query, step))
            {
                // Reached only for a non-empty table. An empty result is not normalised and keeps
                // its source columns.
                return null;
            }
            List<DataTable> transactionData;
            // A Parameter1 that is blank, "0", negative or not a number falls through to the date
            // split.
            if(int.TryParse(splitNo, out int splitInfo) && splitInfo > 0)
            {
                transactionData = DataTableSplitter.SplitTable(tranDataTable, splitInfo);
            }
            else
            {
                transactionData = DataTableSplitter.SplitDateTable(tranDataTable);
            }
            return new WindowRead { Batches = transactionData, Query = query };
        }

        /// <summary>Delete-dates preview - the boundary date the deletes target.</summary>
        private static async Task<DateTime?> PreviewDeleteBoundaryAsync(StageContext ctx, string deleteDates, int step, DateTime now)
        {
            Result<SaveResult> preview = await BELNERIXDataHelper<SaveResult>.Post("api/BELNERIX/49/?Token=" + ctx.Token.Trim() + "&Para1=" + deleteDates.Trim() + "&Para2=1", ctx.Client).ConfigureAwait(false);
            // An empty result counts as a failure, like a failed request. Only the first row's
            // MaxDate is used.
            if(!preview.IsSuccess || preview.Data == null || preview.Data.Rows.Count == 0)
            {
                SWLogHelper.AddFailure(ctx.Client, step, "Delete-dates preview failed for option " + deleteDates.Trim(), now, string.IsNullOrEmpty(preview.Message) ? "No rows returned" : preview.Message);
                return null;
            }
            if(!ScriptValues.TryParseDate(preview.Data.Rows[0]["MaxDate"], out DateTime boundary))
            {
                SWLogHelper.AddFailure(ctx.Client, step, "Delete-dates preview returned an unusable boundary", now, "MaxDate was '" + preview.Data.Rows[0]["MaxDate"] + "' for option " + deleteDates.Trim());
                return null;
            }
            return boundary;
        }

        /// <summary>Delete-dates commit - runs after the source read succeeded and
        /// before the batches are uploaded.</summary>
        private static async Task<bool> CommitDeleteAsync(StageContext ctx, string deleteDates, DateTime boundary, int step, DateTime now)
        {
            // The boundary is sent as yyyy-MM-dd, so its time of day is dropped here, while the
            // read used the full boundary value.
            Result<SaveResult> commit = await BELNERIXDataHelper<SaveResult>.Post("api/BELNERIX/49/?Token=" + ctx.Token.Trim() + "&Para1=" + deleteDates.Trim() + "&Para3=" + boundary.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ctx.Client).ConfigureAwait(false);
            // Success needs at least one returned row, not just IsSuccess.
            if(!commit.IsSuccess || commit.Data == null || commit.Data.Rows.Count == 0)
            {
                SWLogHelper.AddFailure(ctx.Client, step, "Delete-dates commit failed for option " + deleteDates.Trim(), now, "Boundary " + boundary.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "; " + (string.IsNullOrEmpty(commit.Message) ? "No rows returned" : commit.Message) + " - rows were read but NOT uploaded, so nothing was replaced.");
                return false;
            }
            return true;
        }

        private static bool TryBuildTransactionQuery(StageContext ctx, ExportProcess item, string dateField, string dateType, DateTime from, DateTime to, int step, out string query)
        {
            query = string.Empty;
            try
            {
                // WHERE is looked for anywhere in the command text, subqueries included, to choose
                // between " And " and " WHERE ".
                bool hasWhere = (item.Command ?? string.Empty).ToUpperInvariant().Contains("WHERE");
                // For example, "GTSQLTEXTDATE" gives gtType "SQLTEXTDATE" and the suffix "WHERE d
                // >= '2026-03-01' And d <= '2026-03-07' Order by d".
                if(dateType.Length >= 2 && dateType.Substring(0, 2).ToUpperInvariant() == "GT")
                {
                    // GT prefix: inclusive comparisons on both bounds, ordered by the date field.
                    string gtType = dateType.Substring(2);
                    query = item.Command + (hasWhere ? " And " : " WHERE ") + dateField + " >= " + ScriptValues.DatesForSQL(from, gtType) + " And " + dateField + " <= " + ScriptValues.DatesForSQL(to, gtType) + " Order by " + dateField;
                }
                else
                {
                    // For example, an empty dateType gives "WHERE d between {d '2026-03-01'} And
                    // {d '2026-03-07'}". All forms except TIMESTAMP drop the time.
                    query = item.Command + (hasWhere ? " And " : " WHERE ") + dateField + " between " + ScriptValues.DatesForSQL(from, dateType) + " And " + ScriptValues.DatesForSQL(to, dateType);
                }
                return true;
            }
            catch(Exception ex)
            {
                SWLogHelper.AddFailure(ctx.Client, step, "Failed to prepare Trans command query: " + query, DateTime.UtcNow, ex.Message);
                return false;
            }
        }

        /// <summary>Cuts from..to into consecutive slices of at most <paramref
        /// name="maxDays"/> days, each ending just before the next one starts, so
        /// the inclusive range queries never read a boundary date twice. An
        /// empty range or a non-positive maxDays gives a single slice.</summary>
        private static List<DateSlice> BuildDateSlices(DateTime from, DateTime to, int maxDays)
        {
            List<DateSlice> slices = new List<DateSlice>();
            // When MaxDate is at or after now, a single slice from..to is still read once.
            if(to <= from || maxDays <= 0)
            {
                slices.Add(new DateSlice { Start = from, End = to });
                return slices;
            }
            for(DateTime sliceStart = from; sliceStart < to; sliceStart = sliceStart.AddDays(maxDays))
            {
                // For example, from 2026-01-01 00:00 with maxDays 7 gives 01-01 .. 01-07
                // 23:59:59.9999999, then 01-08 .. 01-14, and so on, with the last slice clipped to
                // to.
                DateTime sliceEnd = sliceStart.AddDays(maxDays).AddTicks(-1);
                if(sliceEnd > to)
                {
                    sliceEnd = to;
                }
                slices.Add(new DateSlice { Start = sliceStart, End = sliceEnd });
            }
            return slices;
        }

        /// <summary>Normalises the transaction dtrandate column: each date is
        /// rewritten as yyyyMMdd into a new column that replaces dtrandate and
        /// becomes the table's last column, and every row gets LTAG='107'.</summary>
        private static bool NormaliseTransactionDates(ClientInfo client, DataTable tranDataTable, string query, int step)
        {
            try
            {
                DataColumnCollection columns = tranDataTable.Columns;
                if(columns.Count == 0)
                {
                    SWLogHelper.AddFailure(client, step, "No columns returned by: " + query, DateTime.UtcNow, query);
                    return false;
                }
                // An existing LTAG column is kept, and its values are overwritten row by row
                // below.
                if (!columns.Contains("LTAG"))
                {
                    columns.Add("LTAG", typeof(string));
                }
                DataColumn dateColumn = null;
                foreach(DataColumn candidate in columns)
                {
                    if(string.Equals(candidate.ColumnName, "dtrandate", StringComparison.OrdinalIgnoreCase))
                    {
                        dateColumn = candidate;
                        break;
                    }
                }
                if(dateColumn == null)
                {
                    SWLogHelper.AddFailure(client, step, "Transaction query returned no dtrandate column", DateTime.UtcNow, query);
                    return false;
                }
                // Renaming to the exact lower-case name makes the later by-name lookups and the
                // Remove hit this column.
                dateColumn.ColumnName = "dtrandate";
                // The new column is appended, so once it takes the old name it sits last in the
                // table.
                tranDataTable.Columns.Add("NewDate", typeof(string));
                foreach(DataRow row in tranDataTable.Rows)
                {
                    // One unparseable date fails the whole window, so no row from this read is
                    // uploaded.
                    if(!ScriptValues.TryParseDate(row["dtrandate"], out DateTime transDate))
                    {
                        SWLogHelper.AddFailure(client, step, "Unparseable transaction date", DateTime.UtcNow, "Value was '" + row["dtrandate"] + "' for query " + query);
                        return false;
                    }
                    // For example, 2026-03-04 14:30 is stored as the string "20260304".
                    row["NewDate"] = transDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                    row["LTAG"] = "107";
                }
                tranDataTable.Columns.Remove("dtrandate");
                tranDataTable.Columns["NewDate"].ColumnName = "dtrandate";
                return true;
            }
            catch(Exception ex)
            {
                // A source that already has a NewDate column throws on the Add above and ends here
                // with false.
                SWLogHelper.AddLog(client, step, "Failed to normalise Trans dates for: " + query, DateTime.UtcNow, ex);
                return false;
            }
        }
    }
}
