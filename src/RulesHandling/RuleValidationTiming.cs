/*
 * Builds a list of timing groups, one per TimingGroup child element of the given XML node, in
 * document order. It keeps the node it was built from.
 */
using System.Collections.Generic;
using System.Xml;

namespace ZalvoVel.RulesHandling
{
    public class RuleValidationTiming:List<TimingGroup>
    {
        private XmlNode xmlNode;

        public RuleValidationTiming(XmlNode xmlNode)
        {
            this.xmlNode = xmlNode;
            XmlNodeList tgNodes = xmlNode.SelectNodes("TimingGroup");
            for (int i = 0; i < tgNodes.Count; i++)
            {
                this.Add(new TimingGroup(tgNodes[i]));
            }
        }
    }
}
