/*
 * Phrase records are built from SQL reader rows or DataSet rows, where each row carries at most
 * one attribute and one typed, weighted link to another phrase. PhraseIndex maps phrase IDs to
 * these records and falls back to the shared loader and then to a placeholder. Linked phrases are
 * resolved through the shared SearchIndex.Indexes.PhraseIndex, so parsing one phrase can create or
 * load others. A type-9 link turns a phrase into a redirect, and category and knowledge lookups
 * then forward to the target. Categories are built once from the "WP page category" links, and
 * GetAllKnowledge walks links depth-first into a DataSet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using EvreRen.Communication;

namespace ZalvoVel
{
    public class PhraseIndex : Dictionary<Int32, Phrase>
    {
        /// <summary>
        /// Never returns null. A miss that survives the load returns a new "Loading..." placeholder
        /// with ID 0, and that placeholder is not stored, so each miss yields a distinct object.
        /// </summary>
        internal Phrase GetOrLoadByID(int id)
        {
            Phrase result = null;
            if (TryGetValue(id, out result)) return result;
            // The second lookup succeeds only if this call added the ID to the dictionary.
            SearchIndex.Indexes.LoadPhrase("", id);
            if (TryGetValue(id, out result)) return result;
            return new Phrase(0, "Loading...", 0, 0, "", "");
        }
    }

    public class Phrase
    {
        public int ID { get; set; }
        public string Text
        {
            get;
            set;
        }
        public int OwnerID { get; set; }
        public Int32 ScoreFactor { get; set; }
        public string Regex { get; set; }
        public string RegexReplace { get; set; }


        /// <summary>
        /// Only ParesReaderRow and ParesTableRow assign the backing field. The placeholder is not
        /// cached, so two reads before that point return different objects.
        /// </summary>
        public Phrase RedirectPhrase
        {
            get
            {
                // The target is assigned when the redirect link (type 9) is read; until then,
                // callers get a fresh placeholder rather than null.
                if (_RedirectPhrase != null)
                    return _RedirectPhrase;
                else
                    return new Phrase(0, "Unloaded redirection", 0, 0, "", "");
            }            
        }
        /// <summary>
        /// When a name repeats, ParesReaderRow keeps the first value it read.
        /// </summary>
        public Dictionary<string, string> Attributes = new Dictionary<string, string>();
        /// <summary>
        /// Maps link type name to linked phrase ID and strength. A repeated type and ID pair keeps
        /// its first strength.
        /// </summary>
        public Dictionary<string, Dictionary<int, int>> Links = new Dictionary<string, Dictionary<int, int>>();
        /// <summary>
        /// Keyed like Links, but only ParesTableRow creates its entries.
        /// </summary>
        public Dictionary<string, Dictionary<Phrase, int>> LinkedPhrases = new Dictionary<string, Dictionary<Phrase, int>>();
        /// <summary>
        /// Built once and then cached, so links parsed after the first read are not reflected in
        /// it.
        /// </summary>
        public Dictionary<Phrase, Int32> PhraseCategories
        {
            get
            {
                if (IsRedirectPhrase)
                    return RedirectPhrase.PhraseCategories;

                if (_PhraseCategories == null)
                {
                    lock (syncroot)
                    {
                        // The second check inside the lock stops two threads that both saw null
                        // from building it twice.
                        if (_PhraseCategories == null)
                        {
                            GetPhraseCategories();

                        }
                    }
                }
                return _PhraseCategories; 
            }

        }

        /// <summary>
        /// Building fills a new dictionary and sets the field only when it is complete, so a
        /// reader outside the lock never sees it half-filled.
        /// </summary>
        public void GetPhraseCategories()
        {
            Dictionary<Phrase, int> categories = new Dictionary<Phrase, int>();
            // Reads Links, which both ParesReader and ParesTableRow fill, and takes each category
            // phrase from the index, loading it when needed.
            if (Links.ContainsKey("WP page category"))
            {
                // Keys compare by reference because Phrase does not override Equals, so each
                // unloaded category gets its own placeholder key.
                foreach (KeyValuePair<int, int> kvp in Links["WP page category"])
                {
                    categories.Add(SearchIndex.Indexes.PhraseIndex.GetOrLoadByID(kvp.Key), kvp.Value);
                }
            }
            _PhraseCategories = categories;
        }
        #region TcpLoadingOverride

        /// <summary>
        /// The cast columns must hold integers; a DBNull value fails the cast.
        /// </summary>
        public Phrase(ref SqlDataReader reader)
            : this((Int32)reader["ID"], reader["text"].ToString(), (Int32)reader["OwnerID"], (Int32)reader["ScoreFactor"], reader["regex"].ToString(), reader["regexReplace"].ToString())
        {

        }
        # endregion

        private Dictionary<Phrase, Int32> _PhraseCategories = null;
        private object syncroot = new object();
        private Phrase _RedirectPhrase=null;
        public bool IsRedirectPhrase = false;

        /// <summary>
        /// -1 means not yet counted.
        /// </summary>
        private Int32 _WordsCount = -1;

        public Phrase(int id, string text, int ownerID, Int32 scoreFactor, string regex, string regexreplace)
        {
            ID = id;
            Text = text;
            OwnerID = ownerID;
            ScoreFactor = scoreFactor;
            Regex = regex;
            RegexReplace = regexreplace;
        }
        /// <summary>
        /// Takes its ID and owner from the BasePhraseID and PhraseOwnerID columns.
        /// </summary>
        public Phrase(DataRow dr)
            : this((Int32)dr["BasePhraseID"], dr["text"].ToString(), (int)dr["PhraseOwnerID"], (Int32)dr["ScoreFactor"], dr["regex"].ToString(), dr["regexReplace"].ToString())
        {

        }

        /// <summary>
        /// Expects the reader to be on this phrase's first row. It consumes rows while their ID
        /// matches and returns false with the reader left on the first row of another phrase, or
        /// true once rows run out. For example, with rows 5, 5, 7, phrase 5 parses two rows and
        /// stops on 7.
        /// </summary>
        public bool ParesReader(ref SqlDataReader reader)
        {
            ParesReaderRow(reader);
            while (reader.Read())
            {
                if ((Int32)reader["ID"] != ID) return false;
                ParesReaderRow(reader);
            }
            return true;
        }

        private void ParesReaderRow(SqlDataReader reader)
        {
            string AttrName = reader["AttributeName"].ToString();
            if (!String.IsNullOrEmpty(AttrName) && (!Attributes.ContainsKey(AttrName)))
                Attributes.Add(AttrName, reader["AttributeValue"].ToString());

            int LinkedPhraseID = 0;
            int LinkTypeID = 0;
            // A DBNull value becomes an empty string, so a missing ID or link type parses to 0.
            int.TryParse(reader["LinkedPhraseID"].ToString(), out LinkedPhraseID);
            int.TryParse(reader["LinkTypeID"].ToString(), out LinkTypeID);
            // Link type 9 marks a redirect to the linked phrase; such a row adds no link.
            if (LinkTypeID == 9)
            {
                IsRedirectPhrase = true;
                // If loading fails, the target is a placeholder with no links, so forwarded
                // lookups come back empty.
                _RedirectPhrase = SearchIndex.Indexes.PhraseIndex.GetOrLoadByID(LinkedPhraseID);
            }
            else
            {
                int LinkStrength = 0;
                int.TryParse(reader["LinkStrength"].ToString(), out LinkStrength);
                string LinkTypeName = reader["LinkTypeName"].ToString();

                // A row with an empty link type name adds no link.
                if (!String.IsNullOrEmpty(LinkTypeName))
                    if (!Links.ContainsKey(LinkTypeName) || !Links[LinkTypeName].ContainsKey(LinkedPhraseID))
                    {
                        if (!Links.ContainsKey(LinkTypeName))
                            Links.Add(LinkTypeName, new Dictionary<int, int>());
                        Links[LinkTypeName].Add(LinkedPhraseID, LinkStrength);
                    }
            }
        }

        #region GetKnowledgePart
        /// <summary>
        /// The columns are added without a type, so they default to string, and Level holds the
        /// depth as text. Only the starting phrase contributes attribute rows.
        /// </summary>
        public DataSet GetAllKnowledge(int depth)
        {


            if (IsRedirectPhrase)
            {
                return RedirectPhrase.GetAllKnowledge(depth);
            }

            DataSet ds = new DataSet("knowledge");

            DataTable attribTbl = new DataTable("attributes");
            attribTbl.Columns.Add("Name");
            attribTbl.Columns.Add("Value");

            DataTable linksTbl = new DataTable("links");
            linksTbl.Columns.Add("Level");
            linksTbl.Columns.Add("Type");
            linksTbl.Columns.Add("Strength");
            linksTbl.Columns.Add("Text");

            ds.Tables.AddRange(new DataTable[] { attribTbl, linksTbl });

            foreach(KeyValuePair<string,string> attr in Attributes)
                attribTbl.Rows.Add(new string[] { attr.Key, attr.Value });

            AddLinksKnowledge(ref linksTbl, depth);

            return ds;
        }

        /// <summary>
        /// Writes depth-first. Level counts down from the starting depth, and a call with depth
        /// below 0 adds nothing. With depth 1, direct links get Level 1 and their own links Level
        /// 0. Cycles repeat rows but stay bounded by depth.
        /// </summary>
        public void AddLinksKnowledge(ref DataTable tblLinks, int depth)
        {
            if (depth < 0) return;
            if (IsRedirectPhrase)
            {
                RedirectPhrase.AddLinksKnowledge(ref tblLinks, depth);
                return;
            }
            foreach (KeyValuePair<string, Dictionary<int, int>> links in Links)
            {
                foreach (KeyValuePair<int, int> linkref in links.Value)
                {
                    // May be the "Loading..." placeholder, which has no links to recurse into.
                    Phrase plinked = SearchIndex.Indexes.PhraseIndex.GetOrLoadByID(linkref.Key);

                    tblLinks.Rows.Add(new object[] { depth, links.Key, linkref.Value, plinked.Text });

                    plinked.AddLinksKnowledge(ref tblLinks, depth - 1);
                }
            }
        }
        #endregion GetKnowledgePart
        /// <summary>
        /// Splits on single spaces only, so "a  b" counts 3 and empty text counts 1. The count is
        /// cached, so later Text changes are ignored.
        /// </summary>
        public int WordsCount
        {
            get
            {
                if (_WordsCount == -1)
                    _WordsCount = Text.Split(' ').Length;
                return _WordsCount;
            }
        }

        /// <summary>
        /// dr comes from table px, and linked phrases are matched in table px+1 by BasePhraseID. A
        /// new link therefore needs that table to exist.
        /// </summary>
        internal void ParesTableRow(DataRow dr, DataSet ds, int px)
        {
            int LinkedPhraseID = 0;
            int LinkTypeID = 0;
            int.TryParse(dr["LinkedPhraseID"].ToString(), out LinkedPhraseID);
            int.TryParse(dr["LinkTypeID"].ToString(), out LinkTypeID);

            if (LinkTypeID == 9)
            {
                IsRedirectPhrase = true;
                _RedirectPhrase = SearchIndex.Indexes.PhraseIndex.GetOrLoadByID(LinkedPhraseID);
            }
            else
            {

                // The row is still stored as an ordinary link below.
                if (LinkTypeID == 14 || LinkTypeID == 15)
                {
                    IsCategoryPhrase = true;
                }

                int LinkStrength = 0;
                int.TryParse(dr["LinkStrength"].ToString(), out LinkStrength);
                string LinkTypeName = dr["LinkTypeName"].ToString();

                if (!String.IsNullOrEmpty(LinkTypeName))
                    if (!Links.ContainsKey(LinkTypeName) || !Links[LinkTypeName].ContainsKey(LinkedPhraseID))
                    {
                        if (!Links.ContainsKey(LinkTypeName))
                        {
                            Links.Add(LinkTypeName, new Dictionary<int, int>());
                            // Paired with Links here, so LinkedPhrases gets this type's key only
                            // if ParesTableRow adds the type first.
                            LinkedPhrases.Add(LinkTypeName, new Dictionary<Phrase, int>());
                        }
                        Links[LinkTypeName].Add(LinkedPhraseID, LinkStrength);

                        Phrase lPhrase = null;


                        // The first matching row creates and indexes the phrase if it is absent,
                        // and each later row reuses it.
                        foreach (DataRow drLinkedPhrase in ds.Tables[px + 1].Select("BasePhraseID=" + LinkedPhraseID))
                        {
                            if (!SearchIndex.Indexes.PhraseIndex.TryGetValue(LinkedPhraseID, out lPhrase))
                            {
                                lPhrase = new Phrase(drLinkedPhrase);
                                SearchIndex.Indexes.PhraseIndex.Add(LinkedPhraseID, lPhrase);
                            }
                            // Recursing only from level 0 limits parsing to two levels; level-1
                            // phrases gain no links from their own rows here.
                            if (px == 0) lPhrase.ParesTableRow(drLinkedPhrase, ds, px + 1);
                        }
                        // With no matching rows, the phrase is taken from the index. If it is
                        // absent there too, the link stays in Links but not in LinkedPhrases.
                        if (lPhrase == null)
                        {
                            SearchIndex.Indexes.PhraseIndex.TryGetValue(LinkedPhraseID, out lPhrase);
                        }

                        if (lPhrase != null)
                            LinkedPhrases[LinkTypeName].Add(lPhrase, LinkStrength);
                    }
            }
        }

        /// <summary>
        /// Set only by ParesTableRow, for link types 14 and 15.
        /// </summary>
        public bool IsCategoryPhrase { get; set; }
    }

}
