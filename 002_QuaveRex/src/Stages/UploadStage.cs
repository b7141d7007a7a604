using QuaveRex.Data;
using QuaveRex.Helper;
using QuaveRex.Model;
using QuaveRex.ViewModel;
using System;
using System.Data;
using System.Threading.Tasks;

namespace QuaveRex.Stages
{
    /// <summary>Plain "read a table and POST it" stages: no date filter, so no
    /// normalising and no splitting beyond the shared 2,000-row batch.</summary>
    internal static class UploadStage
    {
        /// <summary>Upload batch size in rows.</summary>
        private const int UploadBatchSize = 2000;

        /// <summary>Runs one upload stage: read the command (a CSV source with no
        /// command reads the file named in Parameter3), split into 2,000-row
        /// batches and POST each to the stage's route.</summary>
        internal static async Task<bool> RunAsync(StageContext ctx, ExportProcess item, XmlNodeDataVM node, int step, DateTime now, string label, string summaryPrefix, string summaryNoun, int route)
        {
            string query = item.Command;
            // QueryType is matched case-insensitively. Only a CSV source with a blank command gets
            // a built query.
            if(string.Equals(ctx.QueryType, "CSV", StringComparison.OrdinalIgnoreCase))
            {
                // A CSV source names the file itself; quoting keeps its hyphens literal.
                if(string.IsNullOrWhiteSpace(query))
                {
                    // Only the file name is kept. For example, "C:\in\sales-2026.csv" gives
                    // "SELECT * FROM [sales-2026.csv]".
                    query = "SELECT * FROM [" + System.IO.Path.GetFileName(node.Parameter3 ?? string.Empty) + "]";
                }
            }
            CallResult<DataTable> result = await ctx.FetchAsync(query).ConfigureAwait(false);
            if(!result.Result)
            {
                SWLogHelper.AddFailure(ctx.Client, step, "Failed to read " + summaryNoun + " data from source", now, "Query: " + query + Environment.NewLine + "Error: " + result.Message);
                return false;
            }
            // A null Data is handled by UploadBatchesAsync as zero rows.
            UploadOutcome outcome = await UploadBatchesAsync(ctx, label, route, result.Data, UploadBatchSize, step, now).ConfigureAwait(false);
            // This is appended whether or not every batch was accepted.
            ctx.TotalJob.Message += summaryPrefix + " Select Statment: " + query + Environment.NewLine + "Total  " + summaryNoun + " " + outcome.TotalRecords.ToString() + " records  inserted" + Environment.NewLine;
            return outcome.Succeeded;
        }

        /// <summary>Uploads <paramref name="data"/> to /api/BELNERIX/&lt;route&gt; in batches of at most
        /// <paramref name="batchSize"/> rows, in order. A rejected batch is logged and the remaining
        /// batches are still sent. Returns the rows confirmed; Succeeded is false when any batch
        /// was rejected.</summary>
        private static async Task<UploadOutcome> UploadBatchesAsync(StageContext ctx, string label, int route, DataTable data, int batchSize, int step, DateTime runStart)
        {
            UploadOutcome outcome = new UploadOutcome { Succeeded = true };
            if(data == null || data.Rows.Count == 0)
            {
                // Null or empty data counts as success with zero records and writes no total log
                // row.
                return outcome;
            }
            // For example, 4,500 rows go out as three POSTs of at most 2,000 rows each.
            foreach(DataTable batch in DataTableSplitter.SplitTable(data, batchSize))
            {
                if(batch.Rows.Count == 0)
                {
                    continue;
                }
                DateTime batchStart = DateTime.UtcNow;
                ClientInfoVM uploadReturnData = await UploadApi.PostAsync("api/BELNERIX/" + route.ToString() + "/?Token=" + ctx.Token, batch, ctx.Client).ConfigureAwait(false);
                if(uploadReturnData.IsSuccess)
                {
                    outcome.TotalRecords += uploadReturnData.RecordsInput;
                    SWLogHelper.AddLog(ctx.Client, step, label + " : " + uploadReturnData.RecordsInput.ToString() + " records inserted ", batchStart, uploadReturnData.RecordsInput, label + " data successfully inserted" + "\r\n" + "First Record:" + "\r\n" + UploadApi.DescribeFirstRow(batch));
                }
                else
                {
                    // The loop keeps going after a rejection, unlike TransactionStage. Later
                    // batches are still sent and counted, and only Succeeded records the failure.
                    outcome.Succeeded = false;
                    SWLogHelper.AddFailure(ctx.Client, step, "Failed to save " + label + " data", batchStart, "Batch of " + batch.Rows.Count.ToString() + " row(s) rejected; the full set is re-sent next run." + Environment.NewLine + "First Record:" + Environment.NewLine + UploadApi.DescribeFirstRow(batch));
                }
            }
            // The total row is stamped with the stage's start time, while each batch row uses its
            // own start.
            SWLogHelper.AddLog(ctx.Client, step, "Total number of " + outcome.TotalRecords.ToString() + " records inserted", runStart, outcome.TotalRecords, "Total  " + label + " " + outcome.TotalRecords.ToString() + " records inserted");
            return outcome;
        }
    }
}
