using QuaveRex.DataHelper;
using QuaveRex.Model;
using QuaveRex.ViewModel;
using System;
using System.Data;
using System.Text;
using System.Threading.Tasks;

namespace QuaveRex.Stages
{
    /// <summary>Posts one batch of rows to an upload route and describes batches for the log.</summary>
    internal static class UploadApi
    {
        /// <summary>RecordsInput is the count of the reply's first row, 0 when there is none.</summary>
        internal static async Task<ClientInfoVM> PostAsync(string route, DataTable table, ClientInfo clientInfo)
        {
            Result<PostResult> result = await BELNERIXDataHelper<PostResult>.AddRecords(route, table, clientInfo).ConfigureAwait(false);
            return new ClientInfoVM
            {
                IsSuccess = result.IsSuccess,
                Message = result.Message,
                RecordsInput = result.Table != null && result.Table.Count > 0 ? result.Table[0].RecordsInput : 0
            };
        }

        /// <summary>The first row as "Column: value" lines; empty for a table without rows.</summary>
        internal static string DescribeFirstRow(DataTable table)
        {
            StringBuilder text = new StringBuilder();
            if(table == null || table.Rows.Count == 0)
            {
                return string.Empty;
            }
            foreach(DataColumn column in table.Columns)
            {
                text.Append(column.ColumnName).Append(": ").Append(Convert.ToString(table.Rows[0][column])).Append("\r\n");
            }
            return text.ToString();
        }
    }
}
