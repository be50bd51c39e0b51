/*
 * Holds one word or phrase matching rule, built either from explicit values or from a data row.
 * Both constructors trim and lowercase the match type, keep only the part of the dictionary name
 * before the first '|', and raise a score factor below 1 to 1. Only the row constructor lowercases
 * the text and, for "wildcard" rules, replaces the regex with one built from the text.
 */
using System;
using System.Data;

namespace ZalvoVel.Validation
{
    public class WordPhraseMatch
    {
        string _MetchType;
        string _Text;
        int _ScoreFactor;
        string _DictionaryType;
        string _RegEx;
        string _RegExReplace;

        public string  MetchType
        {
            get { return _MetchType; }
            set { _MetchType = value; }
        }

        public string  Text
        {
            get { return _Text; }
            set { _Text = value; }
        }
        public int ScoreFactor
        {
            get { return _ScoreFactor; }
            set { _ScoreFactor = value; }
        }

        public  string DictionaryType
        {
            get { return _DictionaryType; }
            set { _DictionaryType = value; }
        }

        public  string  RegEx
        {
            get { return _RegEx; }
            set { _RegEx = value; }
        }

        public  string  RegExReplace
        {
            get { return _RegExReplace; }
            set { _RegExReplace = value; }
        }

        public WordPhraseMatch(string metchtype, string text, int scorefactor, string dictionarytype, string regex, string regexreplace)
        {
            MetchType = metchtype.Trim().ToLower();
            Text = text;
            ScoreFactor = scorefactor;
            DictionaryType=dictionarytype.Split('|')[0];
            RegEx = regex;
            RegExReplace = regexreplace;
            if (ScoreFactor < 1) ScoreFactor = 1;
        }
        public WordPhraseMatch(DataRow row)
        {
            MetchType = row["MetchType"].ToString().Trim().ToLower();
            Text = row["Text"].ToString().ToLower();
            // A ScoreFactor that is not an integer string, including a null column value that
            // turns into an empty string, makes int.Parse throw.
            ScoreFactor = int.Parse(row["ScoreFactor"].ToString());
            DictionaryType = row["DictionaryName"].ToString().Split('|')[0];
            RegEx = row["RegEx"].ToString();
            RegExReplace = row["RegExReplace"].ToString();

            if (MetchType == "wildcard")
            {
                RegEx = GetWildcardRegEx(Text);
            }
            if (ScoreFactor < 1) ScoreFactor = 1;
        }

        /// <summary>
        /// Example: "ab" yields optional non-letters, then one or more a or A, optional
        /// non-letters, one or more b or B, and optional non-letters, so "A-bb" matches; empty text
        /// leaves only the leading optional non-letter run.
        /// </summary>
        public static string GetWildcardRegEx(string text)
        {
            string regex = "[^a-zA-Z]{0,}?";

            foreach (char ch in text)
            {
                regex += "[" + ch.ToString().ToLower() + "|" + ch.ToString().ToUpper() + "]{1,}[^a-zA-Z]{0,}?";
            }
            return regex;
        }

    }
}
