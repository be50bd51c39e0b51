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
        /// WordTypeName. The foul-language limits count the FoulLanguage rows and the spam limits
        /// the Spam rows; all rows are kept for the result.
        /// </summary>
        public override bool Validate(ref string text, ref AnalysisResult res, ResourceProxy resourceproxy)
        {
            DataSet ds = resourceproxy.GetServiceData(enums.RequestType.DictionaryLookup, new object[] { text });
            DataRow[] words = ds.Tables[0].Rows.Cast<DataRow>().ToArray();
            res.RulesDictionaryTexts[Name] = words;

            int textWordsCount = Regex.Matches(text, "\\w+").Count;
            bool rulepasssed = WithinLimits(words, "FoulLanguage", MaxFoulLanguageWords, MaxFoulLanguageWordsPercent, textWordsCount)
                && WithinLimits(words, "Spam", MaxSpamWords, MaxSpamWordsPercent, textWordsCount);
            HandleAnalysisResult(rulepasssed, ref res);
            return rulepasssed;
        }

        /// <summary>
        /// Whether the words of one type stay within their count and their share of the text's words.
        /// </summary>
        private static bool WithinLimits(DataRow[] words, string wordTypeName, int max, int maxPercent, int textWordsCount)
        {
            int count = words.Count(w => w["WordTypeName"].ToString() == wordTypeName);
            if (max > -1 && count > max) return false;
            return maxPercent == -1 || textWordsCount == 0 || count * 100.0 / textWordsCount <= maxPercent;
        }
    }
}
