/*
 * Holds a command string with up to four string parameters, each set independently.
 */
namespace QuaveRex.ViewModel
{
    public class XmlNodeDataVM
    {
        public string Command { get; set; }
        public string Parameter1 { get; set; }
        public string Parameter2 { get; set; }
        public string Parameter3 { get; set; }
        public string Parameter4 { get; set; }
    }
}
