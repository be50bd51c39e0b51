/*
 * Holds process-wide classifier state in static fields: a combined token list and lookups from
 * category ID to name and from name to ID.
 */
using System.Collections.Generic;
using ZalvoVel.SkepticClassifier;

namespace ZalvoVel.Bayesian
{
    public static class CategoryClassifier
    {
        public static TokenList CombinedTokenList;
        public static Dictionary<int, string> CategoriesByIDs = new Dictionary<int, string>();
        public static SortedList<string, int> CategoryNames = new SortedList<string, int>();

    }
}
