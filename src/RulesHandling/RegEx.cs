/*
 * Wraps one regular-expression check read from an XML node's attributes and inner text, and
 * applies it to text for a rule. Validate expands placeholder tokens in the pattern, matches it,
 * stores the match in the analysis result under the rule's name, and may rewrite the text in
 * place. DoNot flips the check, so that a missing match is the failure.
 */
using System;
using System.Linq;
using System.Xml;
using System.Text.RegularExpressions;

namespace ZalvoVel.RulesHandling
{
    public class RegEx
    {

        private XmlNode xmlNode;

        public bool DoNot
        {
            get { return _DoNot; }
            set { _DoNot = value; }
        }
        public bool DoReplace
        {
            get { return _DoReplace; }
            set { _DoReplace = value; }
        }
        public string Find
        {
            get { return _Find; }
            set { _Find = value; }
        }
        public string Replace
        {
            get { return _Replace; }
            set { _Replace = value; }
        }

        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }

        private bool _DoNot = false;
        private bool _DoReplace = false;
        private string _Find = "";
        private string _Replace = "";
        private string _Description = "";

        /// <summary>
        /// A doNot or doReplace value that fails to parse leaves the flag false, because TryParse
        /// writes false on failure. The find, replace and inner-text values are passed through
        /// StatUtil.XmlProperyDecode.
        /// </summary>
        public RegEx(XmlNode xmlNode)
        {
            this.xmlNode = xmlNode;
            bool.TryParse(xmlNode.Attributes["doNot"].Value, out _DoNot);
            bool.TryParse(xmlNode.Attributes["doReplace"].Value, out _DoReplace);
            Find = StatUtil.XmlProperyDecode(xmlNode.Attributes["find"].Value);
            Replace = StatUtil.XmlProperyDecode(xmlNode.Attributes["replace"].Value);
            Description = StatUtil.XmlProperyDecode(xmlNode.InnerText);
        }

        /// <summary>
        /// Returns false when the check fails. With DoNot false that means the pattern matched, and
        /// with DoNot true that it did not. A lone "*" becomes ".*", which matches any text.
        /// </summary>
        internal bool Validate(ref string text, ref AnalysisResult res, IRule rule)
        {
            string lfind = Find; 
            if (lfind == "*") lfind = ".*";
            //use placeholder logic
            if (lfind.Contains("<_ACRX_"))
            {
                lfind = EnhanceRegex(lfind, text);
            }
            
            Match m = Regex.Match(text, lfind);

            if ((DoNot && !m.Success) || (!DoNot && m.Success))
            {
                // Only non-negated checks store their match, keyed by rule name, so a later check
                // in the same rule overwrites an earlier one's entry.
                if (!DoNot) res.RulesFailedMatches[rule.Name] = m;
                if ((DoReplace || !string.IsNullOrEmpty(Replace)) && !DoNot)
                {
                    string replaceWith=Replace;
                    // A one-character replacement other than a space masks the matched text. With
                    // Replace "#", a match "bad word" becomes "### ####", because each word
                    // character is replaced.
                    if (Replace.Length == 1 && Replace != " ")//if it's one letter - auto replace with wildcard for each letter of original
                    {
                        replaceWith = Regex.Replace(m.Value, "\\w", Replace);
                    }
                    // Every match of the pattern in the text is replaced with replaceWith, and
                    // when masking, that string is built from the first match only.
                    text = Regex.Replace(text, lfind, replaceWith);
                }
                return false;
            }else{
                if(!DoNot) res.RulesPassedMatches[rule.Name] = m;
                return true;
            }
        }

        /// <summary>
        /// Replaces each &lt;_ACRX_ ... _&gt; token with a number. A percentage becomes that share
        /// of the text length, rounded: "10%" on a 250-character text gives 250 / 100 * 10 = 25.
        /// Any other token content becomes an empty string.
        /// </summary>
        private string EnhanceRegex(string lfind, string text)
        {
            while (lfind.Contains("<_ACRX_"))
            {
                int startindex = lfind.IndexOf("<_ACRX_");
                int endindex = lfind.IndexOf("_>",startindex);
                // Skips the seven characters of "<_ACRX_" and takes the content up to the next
                // "_>", trimmed.
                String select = lfind.Substring(startindex + 7, endindex - startindex-7).Trim();
                string replacement = "";
                if (select.EndsWith("%"))
                {
                    double perc = 0;
                    double.TryParse(select.TrimEnd(new Char[] { '%' }).Trim(), out perc);
                    replacement=System.Math.Round((double)text.Length / 100 * perc).ToString();
                }
                lfind = lfind.Substring(0, startindex) + replacement + lfind.Substring(endindex+2);
            }
            return lfind;
        }
    }
}
