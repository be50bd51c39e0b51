/*
 * Implements a rule made of regular-expression checks. Every check in RegExs runs even after one
 * fails, so each can record its match and rewrite the text before the combined result goes to
 * HandleAnalysisResult.
 */
using System.Xml;

namespace ZalvoVel.RulesHandling
{
    class RuleRegEx: Rule, IRule
    {

        public RuleRegEx(XmlNode xmlNode)
            : base(xmlNode) { }

        public override bool Validate(ref string text, ref AnalysisResult res,ResourceProxy resourceproxy)
        {
            bool rulepasssed = true;
            foreach (RegEx r in RegExs)
            {
                if (r.Validate(ref text, ref res, this) == false) rulepasssed = false;
            }
            HandleAnalysisResult(rulepasssed, ref res);
            return rulepasssed;
        }
    }
}
