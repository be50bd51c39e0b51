/*
 * Builds a tree of lowercased word sequences in which each node's dictionary maps the next token
 * to a child node, and records per-category counts at the node where a listed phrase ends.
 * AddListing is the entry point: it splits a phrase on spaces and finds or creates the first-level
 * node, and UpdateCounts then moves down one token per call, creating missing nodes, until it
 * reaches the last token. Category paths, visible categories, running totals and the listing
 * counter live in static fields shared by every node, so CatByIDs, VisibleCatByIDs, catsPathParts
 * and both total maps must be filled before listings are added. Custom serialization writes only
 * the per-node counters and the children.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Runtime.Serialization;
using System.IO;

namespace ZalvoVel.SkepticClassifier
{
    [Serializable()]
    public class TokenList : Dictionary<string, TokenList>
    {
        public static Dictionary<string, string[]> catsPathParts = new Dictionary<string, string[]>();
        public static Dictionary<int, string> VisibleCatByIDs = new Dictionary<int, string>();
        public static Dictionary<int, long> CatTotalPositive = new Dictionary<int, long>();
        public static Dictionary<int, long> CatTotalNegative = new Dictionary<int, long>();
        public static Dictionary<int, string> CatByIDs;
        public Dictionary<string, object> CachedAnalysisAttributes = new Dictionary<string, object>();
        /// <summary>
        /// Global listing counter, raised once per AddListing; nodes copy it into firstExpiriace
        /// when created and into lastExpiriace when a phrase ends at them.
        /// </summary>
        public static long expiriaceCount=0;
        /// <summary>
        /// Per-node counts keyed by category id: distinctCatCounts sums the appearances of listings
        /// in each category, while catPosCounts and catNegCounts hold visible categories and always
        /// gain keys together.
        /// </summary>
        public Dictionary<int, long> distinctCatCounts = new Dictionary<int, long>();
        public Dictionary<int, long> catPosCounts = new Dictionary<int, long>();
        public Dictionary<int, long> catNegCounts = new Dictionary<int, long>();
        
        
        public long firstExpiriace = 0;
        public long lastExpiriace = 0;
        /// <summary>
        /// Number of AddListing calls that ended at this node, independent of the appearance counts
        /// passed in.
        /// </summary>
        public long ocurances = 0;

        /// <summary>
        /// Creates a node and, through Add, the whole chain of nodes for the tokens from ind
        /// onward, so a new branch exists down to the last token in one step.
        /// </summary>
        private TokenList(string[] atoken, int ind, int categoryID)
        {
            firstExpiriace = expiriaceCount;
            Add(atoken, ind, categoryID);
        }
        public TokenList()
        { }

        /// <summary>
        /// CachedAnalysisAttributes is not serialized, so it starts empty after deserialization.
        /// </summary>
        protected TokenList(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            // Names must match those written by GetObjectData; the base constructor restores the
            // child entries, while the static fields are not in the stream and must be refilled
            // separately.
            catPosCounts = (Dictionary<int,long>)info.GetValue("catPosCounts", typeof(Dictionary<int, long>));
            catNegCounts = (Dictionary<int, long>)info.GetValue("catNegCounts", typeof(Dictionary<int, long>));
            distinctCatCounts = (Dictionary<int, long>)info.GetValue("distinctCatCounts", typeof(Dictionary<int, long>));
            firstExpiriace = (long)info.GetValue("firstExpiriace", typeof(long));
            lastExpiriace = (long)info.GetValue("lastExpiriace", typeof(long));
            ocurances = (long)info.GetValue("ocurances", typeof(long));

        }
        public override void GetObjectData(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
        {
            info.AddValue("catPosCounts", catPosCounts, typeof(Dictionary<int, long>));
            info.AddValue("catNegCounts", catNegCounts, typeof(Dictionary<int, long>));
            info.AddValue("distinctCatCounts", distinctCatCounts, typeof(Dictionary<int, long>));
            info.AddValue("firstExpiriace", firstExpiriace);
            info.AddValue("lastExpiriace", lastExpiriace);
            info.AddValue("ocurances", ocurances);
            base.GetObjectData(info, context);
        }
        /// <summary>
        /// Replaces the category map shared by all nodes and leaves an empty NegativesCache folder
        /// under the application base directory, first deleting any existing one together with its
        /// contents.
        /// </summary>
        public TokenList(Dictionary<int,string> catbyid)
        {
            CatByIDs = catbyid;

            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\NegativesCache"))
            {
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "\\NegativesCache");
            }
            else
            {
                Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\NegativesCache",true);
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "\\NegativesCache");

            }
        }

        /// <summary>
        /// True when the part arrays stored for the two paths share any element at any position;
        /// both paths must be keys of catsPathParts, or the lookup throws.
        /// </summary>
        bool IsInTribe(string catpath, string looppath)
        {
            string[] catspath = catsPathParts[catpath];
            string[] looppaths = catsPathParts[looppath];
            for (int i = 0; i < catspath.Length; i++)
            {
                for (int l = 0; l < looppaths.Length; l++)
                {
                    if (catspath[i] == looppaths[l]) return true;
                }
            }
            return false;
        }


        bool IsDecendentOf(string catpath, string testpath)
        {

            // Appending "/" to both sides makes the test work on whole path parts, so "a/bc" is
            // not under "a/b", while "a/b" is under "a" and also under itself.
            return (testpath.ToLower() + "/").StartsWith(catpath.ToLower() + "/");
        }

        /// <summary>
        /// Case-insensitive test by whole path parts; "a/b" counts as an ancestor match of "a",
        /// but "a/bc" is no match of "a/b".
        /// </summary>
        bool IsAncesterOf(string catpath, string testpath)
        {
            return (catpath.ToLower() + "/").StartsWith(testpath.ToLower() + "/");
        }

        void Add(string[] aatoken, int ind, int categoryID)
        {
            // Stops once ind runs past the last token; otherwise the token is lowercased, and a
            // missing child is created together with the rest of the chain, while an existing
            // child is descended into.
            int x = ind;
            if (x >= aatoken.Length)
                return;
            string token = aatoken[x].ToLower();
            TokenList tokenList;


            if (!TryGetValue(token, out tokenList))
            {
                Add(token, new TokenList(aatoken, x + 1, categoryID));
            }
            else
            {
                tokenList.Add(aatoken, x + 1, categoryID);
            }
        }

        void UpdateCounts(int categoryid, string fulltoken, string[] tokens, int ind, int apearancescount)
        {
            string token = tokens[ind];
            string categoryPath = CatByIDs[categoryid];
            // Reaching the last token means this node stands for the whole phrase, so counts
            // change only here; earlier calls only move one level down.
            if (tokens.Length == ind + 1)
            {
                lastExpiriace = expiriaceCount;
                ocurances++;

                if (distinctCatCounts.ContainsKey(categoryid))
                    distinctCatCounts[categoryid] += apearancescount;
                else
                    distinctCatCounts.Add(categoryid, apearancescount);
                Dictionary<int, string> visibleForeignCategoryList = new Dictionary<int, string>();
                List<int> categoryPositives = new List<int>();


                // Sorts each visible category as positive when the listing's category path equals
                // it or lies under it, or as foreign when their path parts share nothing; a
                // category that shares parts without that relation is neither.
                foreach (KeyValuePair<int, string> pair in VisibleCatByIDs)
                {
                    int catid = pair.Key;
                    string catpath = CatByIDs[catid];
                    if (IsAncesterOf(categoryPath,pair.Value) )
                    {
                        // The shared totals must already hold an entry for every visible id,
                        // because += on a missing key throws.
                        CatTotalPositive[pair.Key] += apearancescount;
                        if (!catPosCounts.ContainsKey(catid))
                        {
                            catPosCounts.Add(catid,apearancescount);
                            // Only visible categories that are positive at this node for the first
                            // time are queued, so that their negative count can be seeded below.
                            categoryPositives.Add(catid);
                        }
                        else
                        {
                            catPosCounts[catid] += apearancescount;
                        }
                    }
                    else if (!IsInTribe(categoryPath, pair.Value))
                    {
                        visibleForeignCategoryList.Add(catid, catpath);
                        CatTotalNegative[pair.Key] += apearancescount;

                    }
                }
                foreach (int catpos in categoryPositives)
                {
                    long catposcounte = 0;
                    string positivepath = VisibleCatByIDs[catpos];
                    // The seed adds every appearance recorded at this node so far, the current one
                    // included, from categories that share no path part with the positive one; for
                    // example, distinctCatCounts {5:3, 7:4} where only 7 shares no part gives 4.
                    foreach (KeyValuePair<int, long> pair in distinctCatCounts)
                    {
                        string catpath = CatByIDs[pair.Key];
                        if (!IsInTribe(positivepath, catpath))
                        {
                            
                            catposcounte += pair.Value;
                        }                      
                    }
                    // This Add cannot collide, because a key enters catNegCounts only here, in the
                    // same call that first adds it to catPosCounts.
                    catNegCounts.Add(catpos, catposcounte);
                }
                foreach (KeyValuePair<int, string> visible in visibleForeignCategoryList)
                {
                    int catid = visible.Key;
                    string catpath = visible.Value;

                    // Foreign categories that were never positive at this node have no entry and
                    // are skipped; a category that is positive in this call is never also foreign
                    // in it, so it is not counted twice.
                    if (catNegCounts.ContainsKey(catid))
                        catNegCounts[catid] += apearancescount;
                }
            }
            else
            {
                string nextToken = tokens[ind + 1];
                TokenList tokenList;
                // A child can be missing when this phrase shares only a prefix with earlier ones;
                // it is built from ind + 2 because nextToken itself is the key.
                if (!TryGetValue(nextToken, out tokenList))
                {
                    tokenList = new TokenList(tokens, ind + 2, categoryid);
                    Add(nextToken, tokenList);
                }
                tokenList.UpdateCounts(categoryid, fulltoken, tokens, ind + 1, apearancescount);
            }
        }

        public void AddListing(int categoryid,string fulltoken,int apperancescount)
        {
            // Raised before any node is made, so nodes created for this listing get the new value
            // as their firstExpiriace.
            expiriaceCount++;
            fulltoken = fulltoken.ToLower();
            // Splitting on single spaces makes repeated spaces yield empty tokens, which become
            // keys of their own, and an empty phrase becomes one empty token.
            string[] tokens = fulltoken.Split(' ');
            string token=tokens[0];
            TokenList tokenList;
            if (!TryGetValue(token, out tokenList))
            {
                tokenList = new TokenList(tokens, 1, categoryid);
                Add(token, tokenList);

            }
            tokenList.UpdateCounts(categoryid, fulltoken, tokens, 0, apperancescount);
        }
    }
}
