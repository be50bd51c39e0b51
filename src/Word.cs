/*
 * Word is itself a map from long keys to int counts, and it adds per-category flag counts and the
 * phrase matches that led to it. The constructor seeds the match list with one entry and starts an
 * empty flag map. RaiseFlagByName and AddPhraseMatch extend them afterwards.
 */
using System;
using System.Collections.Generic;
using ZalvoVel.Validation;

namespace ZalvoVel
{
    public class Word : Dictionary<long, int>
    {
        private Dictionary<string, int> flags;
        private List<WordPhraseMatch> phraseMatches;
        public Word(WordPhraseMatch wordPhraseMatch)
        {
            this.PhraseMatch = new List<WordPhraseMatch>();
            this.PhraseMatch.Add(wordPhraseMatch);
            this.InitFlags();
        }

        private void InitFlags()
        {
            this.Flags = new Dictionary<string, int>();
        }

        public Dictionary<string, int> Flags
        {
            get { return flags; }
            set { flags = value; }
        }

        public List<WordPhraseMatch> PhraseMatch
        {
            get { return phraseMatches; }
            set { phraseMatches = value; }
        }

        /// <summary>
        /// With dictionaryname, set the flag and increment the count by +=1
        /// </summary>
        /// <param name="dictionaryname"></param>
        public void RaiseFlagByName(string dictionaryname)
        {
            try
            {

				// Only the text before the first '|' is the category, so 'spam|en' and 'spam|fr'
				// both raise 'spam', from 0 to 1 and then to 2. A null name throws inside the try
				// and goes to StatUtil.HandleException, leaving Flags unchanged.
				string cat = dictionaryname.Split('|')[0];

				if (!this.Flags.ContainsKey(cat)) this.Flags.Add(cat, 0);
				this.Flags[cat] = this.Flags[cat] + 1;

            }
            catch (Exception ex)
            {
                StatUtil.HandleException(ex);
            }
        }

        public void AddPhraseMatch(WordPhraseMatch wordPhraseMatch)
        {
            // The PhraseMatch setter accepts null, so the list is recreated before adding.
            if (this.PhraseMatch == null) this.PhraseMatch = new List<WordPhraseMatch>();
            this.PhraseMatch.Add(wordPhraseMatch);
        }
    }
}
