/*
 * Runs a text query through an OLE DB connection and returns the filled DataTable inside a
 * CallResult. A failure is logged and reported through Result and Message rather than thrown.
 */
using QuaveRex.Helper;
using QuaveRex.Model;
using System;
using System.Data;
using System.Data.OleDb;

namespace QuaveRex.OLEDB
{
    public class OLEDBConnector
    {
        public static CallResult<DataTable> GetData(string connectionString, string query, ClientInfo clientInfo)
        {
            // Data starts as an empty table, so even a failed call returns a non-null table.
            var outcome = new CallResult<DataTable> { Data = new DataTable() };
            try
            {
                using (OleDbConnection connection = new OleDbConnection(connectionString))
                {
                    connection.Open();
                    using (OleDbCommand command = new OleDbCommand(query, connection))
                    {
                        command.CommandType = CommandType.Text;
                        command.CommandTimeout = BelnerixConfig.QueryTimeoutSeconds;
                        using (OleDbDataAdapter adapter = new OleDbDataAdapter(command))
                        {
                            adapter.Fill(outcome.Data);
                            // Column names are cleaned only when the upper-cased connection string
                            // contains TEXT at an index above zero.
                            if (connectionString != null && connectionString.ToUpper().IndexOf("TEXT") > 0)
                            {
                                foreach (DataColumn column in outcome.Data.Columns)
                                {
                                    // Spaces become underscores while dots, hashes and both kinds
                                    // of slash are removed, e.g. A/B #.x becomes AB_x.
                                    column.ColumnName = column.ColumnName.Replace(" ", "_").Replace(".", string.Empty)
                                        .Replace("#", string.Empty).Replace(@"\", string.Empty).Replace("/", string.Empty);
                                }
                            }
                        }
                    }
                }
                outcome.Result = true;
                outcome.Message = string.Empty;
            }
            catch (Exception ex)
            {
                outcome.Result = false;
                outcome.Message = ex.Message;
                // The failure log carries the query text and the configured timeout, so a
                // timed-out query can be told apart from other errors.
                SWLogHelper.AddFailure(clientInfo, 0, "Failed to execute OLEDB command query:" + query, DateTime.UtcNow,
                    ex.Message + " | command timeout " + BelnerixConfig.QueryTimeoutSeconds + "s");
            }
            return outcome;
        }
    }
}
