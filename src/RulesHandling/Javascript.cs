using System.Xml;

namespace ZalvoVel.RulesHandling
{
    /// <summary>
    /// One script node of a rule's Javascripts section.
    /// </summary>
    public class Javascript
    {
        public string Script { get; set; } = "";

        private XmlNode xmlNode;

        public Javascript(XmlNode xmlNode)
        {
            this.xmlNode = xmlNode;
            Script = xmlNode.InnerText;
        }
    }
}
