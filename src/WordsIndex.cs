/*
 * Dictionary from a string key to its TextAndIndexes entry; it adds no members of its own.
 */
using System.Collections.Generic;

namespace ZalvoVel
{
    public class WordsIndex : Dictionary<string, TextAndIndexes>
    {
        public WordsIndex() { }
    }
}
