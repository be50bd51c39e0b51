using System.Collections.Generic;
using System.Xml;

namespace ZalvoVel.RulesHandling
{
    /// <summary>
    /// One Timing per Timing child node, kept in document order.
    /// </summary>
    public class TimingGroup:List<Timing>
    {
        private XmlNode xmlNode;

        public TimingGroup(XmlNode xmlNode)
        {
            this.xmlNode = xmlNode;
            XmlNodeList timingNodes = xmlNode.SelectNodes("Timing");
            for (int i = 0; i < timingNodes.Count; i++)
            {
                this.Add(new Timing(timingNodes[i]));
            }
        }
    }
}
