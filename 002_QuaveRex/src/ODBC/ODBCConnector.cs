/*
 * Runs queries over ODBC. Each method opens and disposes its own connection, with a 60-second
 * connect timeout and a command timeout taken from BelnerixConfig.QueryTimeoutSeconds. GetData
 * catches any exception, reports it in a CallResult and logs it through SWLogHelper.AddFailure,
 * while QueryData lets exceptions reach the caller. ReadSchema runs the query with a false filter
 * to read column metadata. It then uses QueryCreator.GetColumnNames and GetTableName to keep only
 * the schema rows for the named table and columns.
 */
using QuaveRex.Helper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Linq;
using System.Threading.Tasks;
using QuaveRex.Model;

namespace QuaveRex.ODBC
{
    public class ODBCConnector
    {
        private const int ConnectTimeoutSeconds = 60;

        /// <summary>
        /// Failures come back in the result rather than as exceptions. Result is false, Message
        /// holds the exception text, and Data is still the table created up front, so it is never
        /// null.
        /// </summary>
        public async Task<CallResult<DataTable>> GetData(string connectionString, string query, ClientInfo clientInfo)
        {
            CallResult<DataTable> result = new CallResult<DataTable>() { Data = new DataTable() };
            try
            {
                using (OdbcConnection connection = new OdbcConnection(connectionString))
                {
                    connection.ConnectionTimeout = ConnectTimeoutSeconds;
                    await connection.OpenAsync();

                    using (OdbcCommand cmd = new OdbcCommand(query, connection))
                    {
                        cmd.CommandTimeout = BelnerixConfig.QueryTimeoutSeconds;
                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            // Load takes the columns from the reader's schema and reads every row
                            // into memory.
                            result.Data.Load(reader);
                        }
                    }
                }

                result.Result = true;
                result.Message = string.Empty;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Message = ex.Message;
                // Logged with step 0, the query text and the UTC time. The message gets the
                // command timeout appended, e.g. "| command timeout 120s" for a 120-second
                // setting.
                SWLogHelper.AddFailure(
                    clientInfo,
                    0,
                    "Failed to execute ODBC command query: " + query,
                    DateTime.UtcNow,
                    ex.Message + " | command timeout " + BelnerixConfig.QueryTimeoutSeconds + "s");
            }
            return result;
        }

        /// <summary>
        /// Same sequence as GetData but with no catch, so open, execute and load errors reach the
        /// caller. The using blocks still dispose the reader, command and connection.
        /// </summary>
        public async Task<DataTable> QueryData(string connectionString, string query)
        {
            DataTable dtResult = new DataTable();
            using (OdbcConnection connection = new OdbcConnection(connectionString))
            {
                connection.ConnectionTimeout = ConnectTimeoutSeconds;
                await connection.OpenAsync();

                using (OdbcCommand cmd = new OdbcCommand(query, connection))
                {
                    cmd.CommandTimeout = BelnerixConfig.QueryTimeoutSeconds;
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        dtResult.Load(reader);
                    }
                }
                connection.Close();
            }

            return dtResult;
        }


        /// <summary>
        /// On success, Data holds one entry per match of a schema row with a named column. On any
        /// failure Result is false, Message explains why, and Data is null.
        /// </summary>
        public async Task<CallResult<List<DataReaderSchemaInfo>>> ReadSchema(string connectionString, string query)
        {
            CallResult<List<DataReaderSchemaInfo>> result = new CallResult<List<DataReaderSchemaInfo>>();
            List<DataReaderSchemaInfo> schemaInfos = new List<DataReaderSchemaInfo>();
            try
            {

                using (OdbcConnection odbcCon = new OdbcConnection(connectionString))
                {
                    odbcCon.ConnectionTimeout = ConnectTimeoutSeconds;
                    await odbcCon.OpenAsync();
                    DataTable schema;
                    // The filter is appended as raw text, so "SELECT a FROM T" becomes "SELECT a
                    // FROM T where 1 > 1". A query that already has a WHERE or ORDER BY clause
                    // gives text the driver rejects, and it lands in the catch.
                    using (OdbcCommand odbcCmd = new OdbcCommand(query + " where 1 > 1", odbcCon))
                    {
                        odbcCmd.CommandType = CommandType.Text;
                        odbcCmd.CommandTimeout = BelnerixConfig.QueryTimeoutSeconds;
                        // KeyInfo asks the provider to fill key and base-table fields such as
                        // IsKey and BaseTableName; this call is synchronous.
                        using (OdbcDataReader reader = odbcCmd.ExecuteReader(CommandBehavior.KeyInfo))
                        {
                            schema = reader.GetSchemaTable();
                        }

                        // Parsing happens only after the query has run. A query the driver rejects
                        // therefore ends in the catch with the driver's message, not with these
                        // parse messages.
                        List<string> columnNames = new List<string>();
                        string tableName = "";

                        if (QueryCreator.GetColumnNames(query, columnNames) == false)
                        {
                            result.Result = false;
                            result.Message = "Failed to parse table column names from query. Invalid query string";
                            result.Data = null;
                            return result;
                        }

                        if (QueryCreator.GetTableName(query, out tableName) == false)
                        {
                            result.Result = false;
                            result.Message = "Failed to parse table name from query. Invalid query string";
                            result.Data = null;
                            return result;
                        }

                        foreach (DataRow row in schema.Rows)
                        {
                            // One object per schema row, added once for each name that matches it,
                            // so "SELECT a, a FROM T" adds the same object twice.
                            DataReaderSchemaInfo schemaInfo = new DataReaderSchemaInfo();
                            // Compares with the parsed name ignoring case, so "SELECT a FROM
                            // dbo.T" matches only if the provider reports "dbo.T". If it reports
                            // "T", nothing is added and the call still succeeds with an empty
                            // list.
                            if (row["BaseTableName"].ToString().ToUpper() == tableName.ToUpper())
                            {
                                foreach (string columnName in columnNames)
                                {
                                    // "*" accepts every column of the table, while a qualified or
                                    // aliased piece such as "t.a" or "a AS x" matches no column.
                                    if (row["ColumnName"].ToString().ToUpper() == columnName.ToUpper() || columnName == "*")
                                    {
                                        // Copies only the listed schema fields. A DBNull value
                                        // turns into an empty string through ToString, so absent
                                        // metadata reads as an empty string rather than null.
                                        foreach (DataColumn column in schema.Columns)
                                        {
                                            switch (column.ColumnName)
                                            {
                                                case "ColumnName":
                                                    schemaInfo.ColumnName = row[column]?.ToString();
                                                    break;
                                                case "ColumnOrdinal":
                                                    schemaInfo.ColumnOrdinal = row[column]?.ToString();
                                                    break;
                                                case "ColumnSize":
                                                    schemaInfo.ColumnSize = row[column]?.ToString();
                                                    break;
                                                case "NumericPrecision":
                                                    schemaInfo.NumericPrecision = row[column]?.ToString();
                                                    break;
                                                case "DataType":
                                                    schemaInfo.DataType = row[column]?.ToString();
                                                    // Type.GetType resolves names such as
                                                    // "System.Int32"; a name it cannot resolve leaves
                                                    // PropertyType null.
                                                    schemaInfo.PropertyType = Type.GetType(schemaInfo.DataType);
                                                    break;
                                                case "NumericScale":
                                                    schemaInfo.NumericScale = row[column]?.ToString();
                                                    break;
                                                case "ProviderType":
                                                    schemaInfo.ProviderType = row[column]?.ToString();
                                                    break;
                                                case "IsLong":
                                                    schemaInfo.IsLong = row[column]?.ToString();
                                                    break;
                                                case "AllowDBNull":
                                                    schemaInfo.AllowDBNull = row[column]?.ToString();
                                                    break;
                                                case "IsReadOnly":
                                                    schemaInfo.IsReadOnly = row[column]?.ToString();
                                                    break;
                                                case "IsRowVersion":
                                                    schemaInfo.IsRowVersion = row[column]?.ToString();
                                                    break;
                                                case "IsUnique":
                                                    schemaInfo.IsUnique = row[column]?.ToString();
                                                    break;
                                                case "IsKey":
                                                    schemaInfo.IsKey = row[column]?.ToString();
                                                    break;
                                                case "IsAutoIncrement":
                                                    schemaInfo.IsAutoIncrement = row[column]?.ToString();
                                                    break;
                                                case "BaseSchemaName":
                                                    schemaInfo.BaseSchemaName = row[column]?.ToString();
                                                    break;
                                                case "BaseCatalogName":
                                                    schemaInfo.BaseCatalogName = row[column]?.ToString();
                                                    break;
                                                case "BaseTableName":
                                                    schemaInfo.BaseTableName = row[column]?.ToString();
                                                    break;
                                                case "BaseColumnName":
                                                    schemaInfo.BaseColumnName = row[column]?.ToString();
                                                    break;
                                            }
                                        }
                                        schemaInfos.Add(schemaInfo);
                                    }
                                }
                            }
                        }

                        result.Result = true;
                        result.Data = schemaInfos;
                        result.Message = string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                // Connect, execute and schema errors all end here; unlike GetData, nothing is
                // logged.
                result.Result = false;
                result.Message = ex.Message;
                result.Data = null;
            }
            return result;
        }

    }
}
