using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace ZalvoVel.RulesHandling
{
    /// <summary>
    /// A rule on the dictionary words that the ObdeRen server finds in the text. Each limit is -1,
    /// meaning not set, unless the rule element has the attribute of that name.
    /// </summary>
    class RuleLogic: Rule, IRule
    {
        public int MaxFoulLanguageWords { get; set; } = -1;
        public int MaxFoulLanguageWordsPercent { get; set; } = -1;
        public int MaxSpamWords { get; set; } = -1;
        public int MaxSpamWordsPercent { get; set; } = -1;

        public RuleLogic(XmlNode xmlNode)
            : base(xmlNode)
        {
            MaxFoulLanguageWords = Limit("maxFoulLanguageWords");
            MaxFoulLanguageWordsPercent = Limit("maxFoulLanguageWordsPercent");
            MaxSpamWords = Limit("maxSpamWords");
            MaxSpamWordsPercent = Limit("maxSpamWordsPercent");
        }

        private int Limit(string attributeName)
        {
            XmlAttribute attribute = xmlNode.Attributes[attributeName];
            return attribute == null ? -1 : int.Parse(attribute.Value);
        }

        /// <summary>
        /// The server answers a row per dictionary word found in the text, with columns Word and
        /// WordTypeName. The spam limits are only carried here; TargetControl reads them.
        /// </summary>
        public override bool Validate(ref string text, ref AnalysisResult res, ResourceProxy resourceproxy)
        {
            DataSet ds = resourceproxy.GetServiceData(enums.RequestType.DictionaryLookup, new object[] { text });
            DataRow[] words = ds.Tables[0].Rows.Cast<DataRow>().ToArray();
            res.RulesDictionaryTexts[Name] = words;

            int textWordsCount = Regex.Matches(text, "\\w+").Count;
            bool rulepasssed = true;
            if (MaxFoulLanguageWords > -1 && words.Length > MaxFoulLanguageWords) rulepasssed = false;
            if (MaxFoulLanguageWordsPercent > -1 && textWordsCount > 0 && words.Length * 100.0 / textWordsCount > MaxFoulLanguageWordsPercent) rulepasssed = false;
            HandleAnalysisResult(rulepasssed, ref res);
            return rulepasssed;
        }
    }
}
