using QuaveRex.Helper;
using QuaveRex.ViewModel;
using System;
using System.Collections.Generic;
using System.Xml;

namespace QuaveRex.Script
{
    /// <summary>Typed access to the service's XMLScript: which stages run, and
    /// their Command/Parameter1..4.</summary>
    internal static class ScriptNodes
    {
        /// <summary>Parses the XMLScript into its ExportProcess nodes, keyed by
        /// Stage. An element without a Stage is skipped; a missing Command or
        /// Parameter reads as null. False only when the script is not valid XML;
        /// the dictionary is never null.</summary>
        internal static bool TryParse(string xmlScript, out Dictionary<string, XmlNodeDataVM> nodes)
        {
            // Keys are compared ordinally, so a Stage text must equal stage.ToString() exactly: "
            // 3" or "03" never matches stage 3 in For.
            nodes = new Dictionary<string, XmlNodeDataVM>(StringComparer.Ordinal);
            XmlDocument doc = new XmlDocument();
            // No external DTDs or entities are resolved while the script loads.
            doc.XmlResolver = null;
            try
            {
                doc.LoadXml(xmlScript);
            }
            catch(Exception ex)
            {
                SWLogHelper.AddFailure(null, 20, "Error Message : " + ex.Message, DateTime.UtcNow, "ScriptNodes : Failed to load XMLScript");
                return false;
            }
            // Only ExportProcess children of a root named BELNERIX are read. Any other root gives
            // an empty dictionary and still returns true.
            XmlNodeList processes = doc.SelectNodes("/BELNERIX/ExportProcess");
            if(processes == null)
            {
                return true;
            }
            foreach(XmlNode process in processes)
            {
                try
                {
                    XmlElement stage = process["Stage"];
                    if(stage == null)
                    {
                        continue;
                    }
                    // When two elements share a Stage, the later one replaces the earlier one.
                    nodes[stage.InnerText] = new XmlNodeDataVM
                    {
                        Command = Text(process, "Command"),
                        Parameter1 = Text(process, "Parameter1"),
                        Parameter2 = Text(process, "Parameter2"),
                        Parameter3 = Text(process, "Parameter3"),
                        Parameter4 = Text(process, "Parameter4")
                    };
                }
                catch(Exception ex)
                {
                    // A bad element is logged and skipped; the elements after it are still read.
                    SWLogHelper.AddFailure(null, 20, "Error Message : " + ex.Message, DateTime.UtcNow, "ScriptNodes : Failed to read an ExportProcess element");
                }
            }
            return true;
        }

        /// <summary>A stage's node, or new XmlNodeDataVM() when the script lacks it.</summary>
        internal static XmlNodeDataVM For(Dictionary<string, XmlNodeDataVM> nodes, int stage)
        {
            if(nodes.TryGetValue(stage.ToString(), out XmlNodeDataVM node))
            {
                return node;
            }
            // Each call returns a new instance with every field null, so the instance is not
            // shared between callers.
            return new XmlNodeDataVM();
        }

        /// <summary>Inner text of the named child element, or null when absent.</summary>
        private static string Text(XmlNode element, string name)
        {
            XmlElement child = element[name];
            if(child == null)
            {
                return null;
            }
            return child.InnerText;
        }
    }
}
