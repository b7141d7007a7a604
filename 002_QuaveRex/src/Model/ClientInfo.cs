/*
 * Plain settings holder with public get/set properties and no logic of its own.
 * ODBCConnector.GetData passes an instance to SWLogHelper.AddFailure when a query fails. Dates are
 * kept as text, so callers parse them.
 */
using System.Xml.Serialization;

namespace QuaveRex.Model
{
    public class ClientInfo
    {
        public string Description { get; set; }
        public string Parameter1 { get; set; }
        public string Parameter2 { get; set; }
        public string Parameter3 { get; set; }
        public string Parameter4 { get; set; }
        public string Parameter5 { get; set; }
        public string LastUpdated { get; set; }
        public int UpdateIntervalMins { get; set; }
        public string IPAddress { get; set; }
        public string URL { get; set; }
        public int Port { get; set; }
        public string Token { get; set; }
        public string MinDate { get; set; }
        public string MaxDate { get; set; }
        public string XMLScript { get; set; }

    }
}
