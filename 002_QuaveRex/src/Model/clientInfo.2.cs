/*
 * Holds the same fields as LogInfo: step, start and end text, record count, description and
 * message.
 */
namespace QuaveRex.Model
{
    public class clientInfo
    {
        public int Step { get; set; }
        public string Start { get; set; }
        public string End { get; set; }
        public int RecordCount { get; set; }
        public string Description { get; set; }
        public string Message { get; set; }
    }
}
