/*
 * Keeps process-wide search indexes in static state and fills them from the database. Init loads
 * the word dictionaries unless they are already initialized. Reload asks any running load to stop,
 * waits while CurrentActivity reads "Loading Dictionaries", then clears Inited and loads again.
 * LoadDictionaries builds a new words index and swaps it in only when complete, so readers keep
 * the old index meanwhile. LoadPhrase adds one phrase and two levels of linked phrases to
 * PhraseIndex.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Data;
using System.Threading;
using ZalvoVel;

namespace ZalvoVel.SearchIndex
{
    public static class Indexes
    {
        private static WordsIndex _WordIndex = new WordsIndex();
        public static WordsIndex WordIndex { get { return Indexes._WordIndex; } set { Indexes._WordIndex = value; } }

        private static PhraseIndex _PhraseIndex = new PhraseIndex();
        public static PhraseIndex PhraseIndex { get { return Indexes._PhraseIndex; } set { Indexes._PhraseIndex = value; } }

        private static Dictionary<string, long> MaxRecordID = new Dictionary<string, long>();

        public static ReaderWriterLock UpdateLock = new ReaderWriterLock();

        private static int UpdateIntervalMilliseconds = 1000;

        public static int CurrentLoopRecordsCount = 0;

        public static int RecordsToLoadCount = 10000000;

        public static int BulkLoadCount = 5000;

        /// <summary>
        /// performance tracking and info vars
        /// </summary>
        public static TimeSpan SelectTimeSpan = new TimeSpan();
        public static TimeSpan BulkLoadTimeSpan = new TimeSpan();
        public static DateTime InitTime = new DateTime(0);
        public static DateTime EndTime = new DateTime(0);
        public static bool Inited = false;
        public static object SyncRoot = new object();
        public static string CurrentActivity = "Initing";
        public static DataTable ErrorsTable = new DataTable();
        /// <summary>
        /// LoadDictionaries checks this for each row, and while it is set, a running load returns
        /// without replacing WordIndex.
        /// </summary>
        private static bool bCancelLoad = false;

        public static void Init()
        {
            InitResources();
        }

        public static void Reload()
        {

            bCancelLoad = true;
            // Polls once per UpdateIntervalMilliseconds, which is one second, until the running
            // load finishes or sees the cancel flag.
            while (CurrentActivity == "Loading Dictionaries")
            {
                System.Threading.Thread.Sleep(UpdateIntervalMilliseconds);
            }
            bCancelLoad = false;
            Inited = false;
            InitResources();
        }

        private static void InitResources()
        {
            try
            {
                // Double-checked under SyncRoot so concurrent callers load only once. Inited is
                // set before loading, so a failed load is not retried until Reload clears it.
                if (!Indexes.Inited)
                {
                    lock (Indexes.SyncRoot)
                    {
                        if (!Indexes.Inited)
                        {

                            // Each load replaces the errors table with a fresh one of three
                            // columns.
                            ErrorsTable = new DataTable();
                            ErrorsTable.Columns.Add("message");
                            ErrorsTable.Columns.Add("stack trace");
                            ErrorsTable.Columns.Add("meta info");
                            Indexes.Inited = true;
                            Indexes.EndTime = new DateTime(0);
                            Indexes.InitTime = DateTime.Now;
                            Indexes.CurrentActivity = "Loading Dictionaries";
                            LoadDictionaries();
                            Indexes.CurrentActivity = "Done Lodaing - waiting";
                        }
                    }
                }
            }
            catch (Exception err)
            {
                StatUtil.HandleException(err);

                // On failure, CurrentActivity carries the message and stack trace and EndTime is
                // set. On success EndTime stays at zero ticks.
                CurrentActivity = "Done Lodaing with err:" + err.Message + ", " + err.StackTrace;
                Indexes.EndTime = DateTime.Now;
            }
        }



        /// <summary>
        /// Reads every phrase row into a local index of dictionaries, each mapping a lowercased key
        /// to a Word that holds the matching rows.
        /// </summary>
        private static void LoadDictionaries()
        {
            WordsIndex localWordIndex = new WordsIndex();

            DataTable p = StatUtil.ExecuteDataTable("PhrasesPhrasesTypes_select");//bring all
            foreach (DataRow row in p.Rows)
            {
                if (bCancelLoad) return;
                // The dictionary name column holds a flag and a name separated by "|". The part
                // after the bar picks the dictionary, and the part before it is the flag raised on
                // each indexed word.
                string dicname = row["dictionaryname"].ToString().Split('|')[1];
                long cguid = long.Parse(row["ID"].ToString());
                string text = row["text"].ToString();
                text = text.Replace("\n", " ");
                text = text.Replace("\\n", " ");
                // Newlines, literal backslash-n pairs and any character other than ASCII letters,
                // digits, apostrophe, @ and space become spaces. Double spaces are then collapsed
                // in one pass and the ends trimmed, so "Buy now!!" becomes "Buy now".
                text = System.Text.RegularExpressions.Regex.Replace(text, "[^a-zA-Z0-9'@ ]", " ");
                text = text.Replace("  ", " ").Trim();
                // The whole lowercased text is the key unless the match type is one of the three
                // cases below.
                string[] indexes = new string[] { text.ToLower() };
                string[] split = text.Split(' ');

                // The dictionary entry is created even for an empty name, but rows with an empty
                // name index nothing.
                if (!localWordIndex.ContainsKey(dicname)) localWordIndex.Add(dicname, new TextAndIndexes());
                TextAndIndexes currentDic = localWordIndex[dicname];

                if (dicname != "")
                {
                    switch (row["metchtype"].ToString().Trim())
                    {
                        case "wildcard":
                            // All wildcard rows share one reserved key.
                            indexes = new string[] { "_AC_RESERVED_WILDCARD_KEY" };
                            break;
                        case "any":
                            // Each word becomes its own key, so the row can be found by any of its
                            // words.
                            indexes = text.Split(new string[]{" "},StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 0; i < indexes.Length; i++)
                            {
                                indexes[i] = indexes[i].ToLower();
                            }
                            break;
                        case "phrase":
                            // Only the longest word is the key, and on a tie the first one wins,
                            // so "go to the market" is keyed by "market".
                            int maxsize = 0;
                            int maxsizeIndex = 0;
                            for (int i = 0; i < split.Length; i++)
                            {
                                if (split[i].Length > maxsize)
                                {
                                    maxsize = split[i].Length;
                                    maxsizeIndex = i;
                                }
                            }
                            indexes[0] = split[maxsizeIndex].ToLower();
                            break;
                    }

                    for (int i = 0; i < indexes.Length; i++)
                    {
                        string curIndex = indexes[i];
                        // Rows that share a key accumulate as extra phrase matches on one Word.
                        if (currentDic.ContainsKey(curIndex))
                        {
                            currentDic[curIndex].AddPhraseMatch(new ZalvoVel.Validation.WordPhraseMatch(row));
                        }
                        else currentDic.Add(curIndex, new Word(new ZalvoVel.Validation.WordPhraseMatch(row)));
                        Word currentDicWord = currentDic[curIndex];
                        string flag = row["DictionaryName"].ToString().Split('|')[0];
                        currentDicWord.RaiseFlagByName(flag);
                    }
                }
            }
            // Assigning only at the end swaps the finished index in at once.
            WordIndex = localWordIndex;
        }

        /// <summary>
        /// Loads the phrase with this ID, or with this text when it is not empty, into PhraseIndex
        /// with its links. The three tables hold the phrase's rows, the rows of the phrases it links
        /// to, and the rows of the phrases those link to, as Phrase.ParesTableRow reads them.
        /// </summary>
        public static void LoadPhrase(string text, int id)
        {
            string rows = "SELECT ID AS BasePhraseID, Text, OwnerID AS PhraseOwnerID, ScoreFactor, RegEx, RegExReplace, LinkedPhraseID, LinkTypeID, LinkStrength, LinkTypeName FROM PhraseRows WHERE ID IN ";
            // Parameters carry the id and text. An empty text selects by ID alone.
            string phraseIDs = "(SELECT ID FROM Phrases WHERE ID = @id OR (@text <> '' AND Text = @text))";
            string linkedIDs = "(SELECT LinkedPhraseID FROM PhraseLinks WHERE PhraseID IN " + phraseIDs + ")";
            string secondLinkedIDs = "(SELECT LinkedPhraseID FROM PhraseLinks WHERE PhraseID IN " + linkedIDs + ")";

            DataSet ds;
            using (SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings["lists"].ConnectionString))
            using (SqlCommand command = new SqlCommand(rows + phraseIDs + "; " + rows + linkedIDs + "; " + rows + secondLinkedIDs, connection))
            {
                command.Parameters.AddWithValue("@id", id);
                command.Parameters.AddWithValue("@text", text);
                ds = StatUtil.ExecuteDataset(command);
            }
            if (ds.Tables[0].Rows.Count == 0) return;

            int phraseID = (Int32)ds.Tables[0].Rows[0]["BasePhraseID"];
            Phrase phrase;
            // An already indexed phrase is reused, and the new rows are parsed into the existing
            // object.
            if (!PhraseIndex.TryGetValue(phraseID, out phrase))
            {
                phrase = new Phrase(ds.Tables[0].Rows[0]);
                PhraseIndex.Add(phraseID, phrase);
            }
            // Each row of the first table is parsed with the whole DataSet and 0, which is how
            // ParesTableRow reaches the linked tables.
            foreach (DataRow row in ds.Tables[0].Rows)
                phrase.ParesTableRow(row, ds, 0);
        }

        
    }
}
