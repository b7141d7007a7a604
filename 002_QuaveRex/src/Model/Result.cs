/*
 * Return wrappers with no logic. Result<T> carries rows as a DataTable or a typed list, plus a
 * success flag and message. CallResult<T>, returned by ODBCConnector, pairs a success flag and
 * message with one payload.
 */
using System.Collections.Generic;
using System.Data;

namespace QuaveRex.Model
{
    public class Result<T> where T : class
    {   
        public DataTable Data { get; set; }
        public List<T> Table { get; set; }
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
    }

    public class PostResult
    {
        public int RecordsInput { get; set; }

    }

    public class SaveResult
    {
        public int Result { get; set; }
    }

    public class CallResult<T>
    {
        public bool Result { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
    }
}
