using System;
using System.Collections.Generic;
using System.Xml;

namespace ZalvoVel.RulesHandling
{
    /// <summary>
    /// The rules of one rulePack XML, by name, and the controls they target. A form text is
    /// validated by the first control that qualifies for its page, control and type.
    /// </summary>
    public class RulesSet
    {
        public Dictionary<string, IRule> Rules { get; set; } = new Dictionary<string, IRule>();
        public List<TargetControl> TargetControls { get; set; } = new List<TargetControl>();

        private XmlDocument xmlDocument = new XmlDocument();

        public RulesSet(string xml)
        {
            // Rules keep raw '<' and '&' in their find="" attributes, which are escaped first.
            xmlDocument.LoadXml(StatUtil.SafeXMLFindAttributes(xml));

            XmlNodeList ruleNodes = xmlDocument.SelectNodes("rulePack/Rule");
            for (int i = 0; i < ruleNodes.Count; i++)
            {
                switch (ruleNodes[i].Attributes["ruleType"].Value)
                {
                    case "RegEx":
                        Rules.Add(ruleNodes[i].Attributes["name"].Value, new RuleRegEx(ruleNodes[i]));
                        break;
                    case "Logic":
                        Rules.Add(ruleNodes[i].Attributes["name"].Value, new RuleLogic(ruleNodes[i]));
                        break;
                }
            }

            XmlNodeList controlNodes = xmlDocument.SelectNodes("rulePack/TargetControl");
            for (int i = 0; i < controlNodes.Count; i++)
                TargetControls.Add(new TargetControl(controlNodes[i], this));
        }

        public AnalysisResult Validate(string page, string control, string controltype, string text, DateTime pageinit, ResourceProxy resourceproxy)
        {
            return Validate(page, control, controltype, text, pageinit, resourceproxy, false);
        }

        /// <summary>
        /// Runs only the control's RuleLogic rules, for AnalysisResult.LogicToJavascript.
        /// </summary>
        public AnalysisResult ValidateLogic(string page, string control, string controltype, string text, DateTime pageinit, ResourceProxy resourceproxy)
        {
            return Validate(page, control, controltype, text, pageinit, resourceproxy, true);
        }

        private AnalysisResult Validate(string page, string control, string controltype, string text, DateTime pageinit, ResourceProxy resourceproxy, bool logicOnly)
        {
            AnalysisResult res = new AnalysisResult(text, controltype, control, pageinit, DateTime.Now);
            TargetControl targetControl = TargetControls.Find(tc => tc.QulifyImplicitFor(page, control, controltype))
                ?? TargetControls.Find(tc => tc.QulifyExplicitFor(page, control, controltype))
                ?? TargetControls.Find(tc => tc.QulifyLooseFor(page, control, controltype));
            // With no qualifying control the result has no rules, so the text passes.
            if (targetControl == null) return res;

            res.ValidatedControl = targetControl;
            if (logicOnly)
                targetControl.ValidateLogic(ref text, ref res, resourceproxy);
            else
                targetControl.Validate(ref text, ref res, resourceproxy);
            return res;
        }
    }
}
