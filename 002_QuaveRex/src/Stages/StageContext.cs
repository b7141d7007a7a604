using QuaveRex.Model;
using QuaveRex.ODBC;
using QuaveRex.OLEDB;
using QuaveRex.SQL;
using System;
using System.Data;
using System.Threading.Tasks;

namespace QuaveRex.Stages
{
    /// <summary>One script's run: its client, the tokens, its source and the run summary the stages
    /// add to.</summary>
    internal class StageContext
    {
        public StageContext(ClientInfo client, string token, DateTime start)
        {
            Client = client;
            Token = token;
            TotalJob = new LogInfo { Step = 100, Start = start.ToString("yyyy-MM-dd HH:mm:ss"), Message = string.Empty };
        }

        public ClientInfo Client { get; }

        /// <summary>The site's token (SWOTAPITOKEN).</summary>
        public string Token { get; }

        /// <summary>The script's own token.</summary>
        public string ScriptToken => Client.Token;

        /// <summary>SQL, ODBC, OLEDB or CSV.</summary>
        public string QueryType => Client.Parameter1;

        public string ConnectionString => Client.Parameter2;

        /// <summary>The run summary, posted once every stage has run.</summary>
        public LogInfo TotalJob { get; }

        /// <summary>Null until a transaction stage describes itself.</summary>
        public string TransactionSummary { get; set; }

        /// <summary>Runs a query against the script's source.</summary>
        public async Task<CallResult<DataTable>> FetchAsync(string query)
        {
            switch((QueryType ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "SQL":
                    return SQLConnector.GetData(ConnectionString, query, Client);
                case "ODBC":
                    return await new ODBCConnector().GetData(ConnectionString, query, Client).ConfigureAwait(false);
                case "OLEDB":
                case "CSV":
                    return OLEDBConnector.GetData(ConnectionString, query, Client);
                default:
                    return new CallResult<DataTable> { Result = false, Message = "Unknown source type '" + QueryType + "'", Data = new DataTable() };
            }
        }
    }
}
