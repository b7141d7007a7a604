/*
 * Wraps SqlClient for reading a query into a DataTable, testing whether a table exists, running a
 * non-query statement, bulk-inserting a DataTable inside one transaction, and reading a column's
 * maximum. Each method opens and disposes its own connection. GetData, the existence check and the
 * non-query call log failures and report them through their return values. Bulk insert and
 * GetMaxData let connection errors propagate to the caller.
 */
using QuaveRex.Helper;
using QuaveRex.Model;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace QuaveRex.SQL
{
    internal class SQLConnector
    {
        /// <summary>
        /// Same contract as the OLE DB reader but without column renaming: the table starts empty,
        /// Result is true only after Fill completes, and an exception is logged with the query and
        /// timeout.
        /// </summary>
        public static CallResult<DataTable> GetData(string connectionString, string query, ClientInfo clientInfo)
        {
            var outcome = new CallResult<DataTable> { Data = new DataTable() };
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        command.CommandType = CommandType.Text;
                        command.CommandTimeout = BelnerixConfig.QueryTimeoutSeconds;
                        using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                        {
                            adapter.Fill(outcome.Data);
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
                SWLogHelper.AddFailure(clientInfo, 0, "Failed to execute SQL command query: " + query, DateTime.UtcNow,
                    ex.Message + " | command timeout " + BelnerixConfig.QueryTimeoutSeconds + "s");
            }
            return outcome;
        }

        public async Task<bool> CheckDataTableinSql(ClientInfo clientinfo, string connectionString, string name)
        {
            try
            {
                using (var conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();
                    // Matches on TABLE_NAME alone, so a table of that name in any schema of the
                    // database counts.
                    const string command = "SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @name";
                    using (SqlCommand commands = new SqlCommand(command, conn))
                    {
                        // The name goes in as a parameter sized to 128 characters, the SQL Server
                        // identifier limit, rather than being spliced into the text.
                        commands.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 128).Value = name;
                        using (var reader = await commands.ExecuteReaderAsync())
                        {
                            // True once at least one row matches; open and query errors are logged
                            // under code 8010 and give false.
                            return reader.HasRows;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SWLogHelper.AddLog(clientinfo, 8010, ex.Message, DateTime.UtcNow, 0, connectionString);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when ExecuteNonQueryAsync completes. The affected row count is
        /// discarded, and any error is logged under code 8011 with the connection string and gives
        /// false.
        /// </summary>
        public async Task<bool> ExcecuteSqlQuery(ClientInfo clientinfo, string connectionString, string query)
        {
            bool result = false;
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    using (SqlCommand command = new SqlCommand(query, conn))
                    {
                        await conn.OpenAsync();
                        await command.ExecuteNonQueryAsync();
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                SWLogHelper.AddLog(clientinfo, 8011, ex.Message, DateTime.UtcNow, 0, connectionString);
                return false;
            }
            return result;
        }

        /// <summary>
        /// All rows go in under one transaction, so a failed write commits none of them; disposing
        /// the uncommitted transaction rolls it back. Errors opening the connection or starting the
        /// transaction are not caught here.
        /// </summary>
        public async Task<bool> InsertDataBySqlbulk(ClientInfo clientinfo, string destinationConnectionString, string tableName, DataTable table)
        {
            bool result = false;
            using (SqlConnection connDestination = new SqlConnection(destinationConnectionString))
            {
                await connDestination.OpenAsync();
                using (SqlTransaction transaction = connDestination.BeginTransaction())
                {
                    // KeepIdentity copies identity values from the source table instead of letting
                    // the destination generate them.
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connDestination, SqlBulkCopyOptions.KeepIdentity, transaction))
                    {
                        bulkCopy.BulkCopyTimeout = 180; //data set so big it fill more the 30s so i give more time.
                        bulkCopy.BatchSize = 1000;   // one round trip per N rows
                        // With BatchSize 1000, 2,500 rows go in three batches, all inside the one
                        // transaction.
                        bulkCopy.DestinationTableName = tableName;
                        try
                        {
                            await bulkCopy.WriteToServerAsync(table);
                            transaction.Commit();
                            result = true;
                        }
                        catch (Exception ex)
                        {
                            // Logged under the same code 8011 as ExcecuteSqlQuery, and the method
                            // then returns false.
                            SWLogHelper.AddLog(clientinfo, 8011, ex.Message, DateTime.UtcNow, 0, destinationConnectionString);
                        }
                        finally
                        {
                            connDestination.Close();
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds SELECT MAX over the given column and table, e.g. column Col and table T1 give
        /// SELECT MAX(Col) FROM T1. The table name is trimmed; the column name is not.
        /// </summary>
        public async Task<T> GetMaxData<T>(string connectionString, string tableName, string columnName)
        {
            object maxDate = null;
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();
                string query = "SELECT MAX(" + columnName + ") FROM " + tableName.Trim().ToString();
                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    maxDate = await command.ExecuteScalarAsync();
                    // An empty table or an all-null column gives DBNull, which becomes default(T),
                    // e.g. DateTime.MinValue or zero.
                    if (maxDate is DBNull)
                    {
                        maxDate = default(T);
                    }
                    connection.Close();
                }
            }
            // Unboxing needs T to match the column's CLR type: a datetime column works with
            // DateTime, while an int column asked for as long throws InvalidCastException.
            return (T)maxDate;
        }
    }
}
