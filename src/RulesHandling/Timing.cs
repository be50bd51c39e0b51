/*
 * Reads one timing entry from an XML element, copying its javascriptEvent, pressedKey, wordCount
 * and charCount attributes as strings and keeping the node.
 */
using System.Xml;

namespace ZalvoVel.RulesHandling
{
    public class Timing
    {
        public string JavascriptEvent { get; set; } = "";
        public string PressedKey { get; set; }
        public string WordCount { get; set; }
        public string CharCount { get; set; }

        private XmlNode xmlNode;
        
        public Timing(XmlNode xmlNode)
        {
            this.xmlNode = xmlNode;
            // Each of the four attributes must be present, or reading its Value throws.
            JavascriptEvent = xmlNode.Attributes["javascriptEvent"].Value;
            PressedKey = xmlNode.Attributes["pressedKey"].Value;
            WordCount= xmlNode.Attributes["wordCount"].Value;
            CharCount = xmlNode.Attributes["charCount"].Value;

        }
    }
}
