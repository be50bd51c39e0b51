/*
 * Names a string-keyed dictionary of phrase lists, adding no members.
 */
using System.Collections.Generic;

namespace ZalvoVel
{
    public class WordsIndex_New : Dictionary<string, List<Phrase>>
    {
        public WordsIndex_New()
        {
        }
    }

}
