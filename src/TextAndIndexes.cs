using System.Collections.Generic;

namespace ZalvoVel
{
    /// <summary>
    /// used to store phrases of all sort
    /// </summary>
    public class TextAndIndexes: Dictionary<string, Word>
    {
        /// <summary>
        /// Keys are index terms built by Indexes.LoadDictionaries, each mapping to one Word.
        /// </summary>
        public TextAndIndexes() { }
    }
}
