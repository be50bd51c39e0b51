/*
 * Describes a form control that rules apply to, built from XML: its id, name and type, the rules
 * it references by name in the rule set, and its pages keyed by lowercased URL path. The Qulify
 * methods decide, at three levels of strictness, whether a page, control and control type select
 * this control. Validate and ValidateLogic run its rules over the text, store the revised text and
 * summarize the result. Running rules also copies spam limits from RuleLogic rules into the public
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Text.RegularExpressions;

namespace ZalvoVel.RulesHandling
{
    public class TargetControl
    {

        private XmlNode xmlNode;
        private RulesSet rulesSet;
        public String Id
        {
            get { return _Id; }
            set { _Id = value; }
        }
        public String Name
        {
            get { return _Name; }
            set { _Name = value; }
        }
        public String Type
        {
            get { return _Type; }
            set { _Type = value; }
        }




        public Dictionary<String, TargetPage> TargetPages
        {
            get { return _TargetPages; }
            set { _TargetPages = value; }
        }

        public List<IRule> Rules
        {
            get { return _Rules; }
            set { _Rules = value; }
        }

        private string _Id = "";
        private string _Name = "";
        private string _Type = "";
        private Dictionary<string, TargetPage> _TargetPages = new Dictionary<string, TargetPage>();
        private List<IRule> _Rules = new List<IRule>();
        /// <summary>
        /// These are set as a side effect of validation, and -1 means not set. When several logic
        /// rules carry limits, the last one run wins.
        /// </summary>
        public bool ShouldCheckSpam = false;
        public int MaxSpamWordsPercent = -1;
        public int MaxSpamWords = -1;

        public TargetControl(XmlNode xmlNode,RulesSet rulesSet)
        {
            this.xmlNode = xmlNode;
            this.rulesSet = rulesSet;

            Id = xmlNode.Attributes["id"].Value;
            if(xmlNode.Attributes["name"] !=null ) Name = xmlNode.Attributes["name"].Value;
            // The literal string "null" counts as no name.
            if (Name == "null") Name = "";
            Type = xmlNode.Attributes["type"].Value;
            XmlNodeList ruleRefs = xmlNode.SelectNodes("RuleReferance");
            for (int i = 0; i < ruleRefs.Count; i++)
            {
                // Entries are the rule set's own rule instances, looked up by each reference's
                // name attribute.
                Rules.Add(rulesSet.Rules[ruleRefs[i].Attributes["name"].Value]);
            }

            XmlNodeList pagesNodes = xmlNode.SelectNodes("TargetPage");
            for (int i = 0; i < pagesNodes.Count; i++)
            {
                TargetPage tPage = new TargetPage(pagesNodes[i]);
                // Absolute URLs are reduced to their path without the query or surrounding
                // slashes, so a path /a/b.aspx with query ?x=1 is stored as a/b.aspx. Relative
                // URLs are kept as written.
                if (tPage.Url.StartsWith("http"))
                {
                    Uri u = new Uri(tPage.Url);
                    tPage.Url = u.PathAndQuery;
                    if (u.Query != "") tPage.Url = tPage.Url.Replace(u.Query, "");
                    tPage.Url = tPage.Url.Trim('/').Trim('\\');
                }
                // Keys are lowercased, and the first page with a given key is kept while later
                // duplicates are dropped.
                if (!TargetPages.ContainsKey(tPage.Url.ToLower()))
                    TargetPages.Add(tPage.Url.ToLower(), tPage);
            }

        }

        /// <summary>
        /// Every rule runs even after one fails, and each receives the text as rewritten by the
        /// rules before it, so rule order matters.
        /// </summary>
        internal bool Validate(ref string text, ref AnalysisResult res, ResourceProxy resourceproxy)
        {
            bool rulepasssed = true;
            foreach (IRule irule in Rules)
            {
                if (irule is RuleLogic)
                {
                    RuleLogic rl = (RuleLogic)irule;
                    if (rl.MaxSpamWords > -1 || rl.MaxSpamWordsPercent > -1)
                    {
                        ShouldCheckSpam = true;
                        MaxSpamWordsPercent = rl.MaxSpamWordsPercent;
                        MaxSpamWords = rl.MaxSpamWords;
                    }
                }
                if (irule.Validate(ref text, ref res,resourceproxy) == false) rulepasssed = false;
            }
            res.RevisedText = text;
            res.SummerizeResults();
            return rulepasssed;
        }

        /// <summary>
        /// Requires an exact, case-sensitive match on id or name and the lowercased page as a key.
        /// The type must also match ignoring case, or be "undefined" or "*".
        /// </summary>
        internal bool QulifyImplicitFor(string page, string control,string controltype)
        {
            if ((Id == control || Name == control) && TargetPages.ContainsKey(page.ToLower()))
            {
                return (Type == "undefined" || Type == "*" || Type.ToLower() == controltype.ToLower());
            }
            return false;
        }

        /// <summary>
        /// Uses pattern matching: "*" in Id, Name and page URLs becomes ".*", and the other
        /// characters are used as regex syntax. Matches are unanchored, so an Id "txt" also matches
        /// "mytxt1". The page is first tried as an exact key without lowercasing, then against each
        /// page pattern.
        /// </summary>
        internal bool QulifyExplicitFor(string page, string control,string controltype)
        {
            if (Type.ToLower() != controltype.ToLower() && Type != "*" && Type != "undefined")
                return false;

            if (Regex.IsMatch(control, Id.Replace("*", ".*")) || (!string.IsNullOrEmpty(Name) && Regex.IsMatch(control, Name.Replace("*", ".*"))))
            {
                if(TargetPages.ContainsKey(page))
                {
                    return true;
                }

                foreach (TargetPage tp in TargetPages.Values)
                {
                    if (Regex.IsMatch(page, tp.Url.Replace("*", ".*")))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Matches on id or name alone, ignoring case, without checking page or control type. An
        /// empty Name matches an empty control.
        /// </summary>
        internal bool QulifyLooseFor(string page, string control, string controltype)
        {
            if (control.ToLower() == Id.ToLower() || control.ToLower() == Name.ToLower())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs only RuleLogic rules, and here the spam limits are copied after each rule runs
        /// rather than before.
        /// </summary>
        internal bool ValidateLogic(ref string text, ref AnalysisResult res, ResourceProxy resourceProxy)
        {
            bool rulepasssed = true;
            foreach (IRule irule in Rules)
            {
                if (irule is RuleLogic)
                {
                    RuleLogic rl = (RuleLogic)irule;
                    if (irule.Validate(ref text, ref res, resourceProxy) == false) rulepasssed = false;

                    if (rl.MaxSpamWords > -1 || rl.MaxSpamWordsPercent > -1)
                    {
                        ShouldCheckSpam = true;
                        MaxSpamWordsPercent = rl.MaxSpamWordsPercent;
                        MaxSpamWords = rl.MaxSpamWords;
                    }
                }
            }
            res.RevisedText = text;
            res.SummerizeResults();
            return rulepasssed;
        }
    }
}
