/*
 * Carries a record count together with a success flag and message.
 */
using QuaveRex.Model;

namespace QuaveRex.ViewModel
{
    public class ClientInfoVM
    {
        public int RecordsInput { get; set; }
        public string Message { get; set; }
        public bool IsSuccess { get; set; }
    }
}
