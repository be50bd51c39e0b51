using System;
using System.Collections.Generic;
using System.Xml;

namespace ZalvoVel.RulesHandling
{
    public abstract class Rule : IRule
    {
        public List<Javascript> Javascripts { get; set; } = new List<Javascript>();
        public List<RuleAction> FailActions { get; set; } = new List<RuleAction>();
        public List<RuleAction> PassActions { get; set; } = new List<RuleAction>();
        public List<RegEx> RegExs { get; set; } = new List<RegEx>();
        public List<RuleValidationTiming> RuleValidationTimings { get; set; } = new List<RuleValidationTiming>();
        public string Description { get; set; } = "";
        public string Group { get; set; } = "";
        public string RuleType { get; set; } = "";
        public string Name { get; set; } = "";

        internal XmlNode xmlNode;
        
        public Rule(XmlNode xmlNode)
        {
            this.xmlNode = xmlNode;
            // "name" and "ruleType" are required attributes. Description and Group keep their
            // default "" here.
            Name= xmlNode.Attributes["name"].Value;
            RuleType = xmlNode.Attributes["ruleType"].Value;

            // Child elements are loaded in document order, and the paths are relative to the rule
            // node. A missing section leaves its list empty, not null.
            XmlNodeList rvts = xmlNode.SelectNodes("RuleValidationTiming");
            for (int i = 0; i < rvts.Count; i++)
                RuleValidationTimings.Add(new RuleValidationTiming(rvts[i]));

            XmlNodeList regExNodes = xmlNode.SelectNodes("RegEx");
            for (int i = 0; i < regExNodes.Count; i++)
                RegExs.Add(new RegEx(regExNodes[i]));

            XmlNodeList scripts = xmlNode.SelectNodes("Javascripts/script");
            for (int i = 0; i < scripts.Count; i++)
                Javascripts.Add(new Javascript(scripts[i]));

            XmlNodeList passActions = xmlNode.SelectNodes("PassActions/Action");
            for (int i = 0; i < passActions.Count; i++)
                PassActions.Add(new RuleAction(passActions[i]));

            XmlNodeList failActions = xmlNode.SelectNodes("FailActions/Action");
            for (int i = 0; i < failActions.Count; i++)
                FailActions.Add(new RuleAction(failActions[i]));


        }
        
        /// <summary>
        /// Records this rule in either the passed or the failed collection, never both.
        /// </summary>
        public void HandleAnalysisResult(Boolean b, ref AnalysisResult res)
        {
            if (b)
            {

                // The key is the current count, so results are numbered 0, 1, 2 in the order they
                // are added.
                res.PassedRules.Add(res.PassedRules.Count, this);

            }
            else
            {

                res.FailedRules.Add(res.FailedRules.Count, this);

            }

        }

        /// <summary>
        /// Method that each rule has to implement.
        /// </summary>
        /// <param name="text">The text that contains the input text. If the rule transform, the modification can be applyed to text variable and return the new text in the analysis result.</param>
        /// <param name="res">This varible holds all rule correcions. The use of PassRules and FailRules can determine a scoring.</param>
        /// <param name="resourceproxy">This variable holds a multy-language resource repository.</param>
        /// <returns></returns>
        public abstract bool Validate(ref string text, ref AnalysisResult res, ResourceProxy resourceproxy);
    }
}
