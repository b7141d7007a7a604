/*
 * XmlSerializer mappings for a BELNERIX root that holds ExportProcess elements. Each element
 * carries a stage number, type, command, comments and four parameters typed as object.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace QuaveRex.Model
{
    [XmlRoot(ElementName = "BELNERIX")]
    public class XmlData
    {
        /// <summary>
        /// On a list, XmlElement writes each item directly under the root as an ExportProcess
        /// element, with no wrapping element.
        /// </summary>
        [XmlElement(ElementName = "ExportProcess")]
        public List<ExportProcess> ExportProcess { get; set; }
    }

    [XmlRoot(ElementName = "ExportProcess")]
    public class ExportProcess
    {
        public int Stage { get; set; }
        public string Type { get; set; }
        public string Command { get; set; }
        public string Comments { get; set; }
        public object Parameter1 { get; set; }
        public object Parameter2 { get; set; }
        public object Parameter3 { get; set; }
        public object Parameter4 { get; set; }
    }
}
