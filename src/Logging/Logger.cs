/*
 * Records validation events as tab-separated lines in per-minute text files named
 * basepath\Year\Month\Day\Hour\mm.txt, with one append stream per file kept open in FileStreams. A
 * background thread started by LoadConstantData checks every second and finalizes any file that is
 * no longer being written. Once an hour it also sweeps the past month of folders for minute files
 * that are still there. Finalizing groups a file's lines by session and page, reduces each group
 * to best, worst and count values, inserts one summary row per group through a stored procedure,
 * appends the raw lines to a per-session file and deletes the minute file. GetSessionLog reads a
 * session file back as JSON-style text. syncRoot guards FileStreams and currentPath.
 */
using System.IO;
using System.Collections.Generic;
using System;
using System.Configuration;
using System.Linq;
using ZalvoVel.RulesHandling;
using System.Text;
using System.Threading;

namespace ZalvoVel.Logging
{
    public static class Logger
    {
        /// <summary>
        /// These settings are read when the type initialises; a missing
        /// NumberOfMinutesToAssumeSessionEnd makes Int32.Parse throw, and every later use of Logger
        /// then throws TypeInitializationException.
        /// </summary>
        static String basepath = ConfigurationManager.AppSettings["ValidationLogsBasePath"];
        static int NumberOfMinutesToAssumeSessionEnd = Int32.Parse(ConfigurationManager.AppSettings["NumberOfMinutesToAssumeSessionEnd"]);
        static String MachineSpecificURI = ConfigurationManager.AppSettings["MachineSpecificURI"];
        /// <summary>
        /// Maps a full minute-file path to its open append stream. LogValidation adds entries and
        /// the maintenance loop removes them, both under syncRoot.
        /// </summary>
        static Dictionary<string, FileStream> FileStreams = new Dictionary<string, FileStream>();
        /// <summary>
        /// Hour stamp in the form yyyyMMddHH for which the folders were last created; the empty
        /// start value forces creation on the first write.
        /// </summary>
        static string lastBuildDirectory = "";
        /// <summary>
        /// Cleared by SaveConstantData; the loop stops after its current pass.
        /// </summary>
        static bool running = true;
        static bool inited = false;
        static object syncRoot = new object();
        static Thread MaintainanceThread = null;

        /// <summary>
        /// Double-checked flag under syncRoot, so at most one maintenance thread is started.
        /// </summary>
        private static void MaintainanceLoopInit()
        {
            if (inited) return;
            lock (syncRoot)
            {
                if (inited) return;
                inited = true;
                if (MaintainanceThread == null)
                {
                    MaintainanceThread = new Thread(MaintainanceLoop);
                    MaintainanceThread.Start();
                }
            }
        }
        /// <summary>
        /// Starts a day in the past, so the first pass of the loop runs the hourly sweep at once.
        /// </summary>
        static DateTime lastFileCleanup = DateTime.Now.AddDays(-1);
        /// <summary>
        /// Path most recently written by LogValidation; the loop reads it to avoid closing the live
        /// file.
        /// </summary>
        static string currentPath = "";
        private static void MaintainanceLoop()
        {
            while (running)
            {
                try
                {
                    if((DateTime.Now - lastFileCleanup).TotalHours >= 1)
                    {
                        lastFileCleanup = DateTime.Now;
                        StatUtil.HandleException(new Exception("Log File Clenup"));
                        // Walks minute by minute from one month ago up to one hour ago. When an
                        // hour folder is missing, it jumps to minute 59 so the next step lands on
                        // the following hour. For example, at 10:07 with no folder 10, curr
                        // becomes 10:59 and then 11:00.
                        DateTime curr = DateTime.Now.AddMonths(-1);
                        while (curr < DateTime.Now.AddHours(-1))
                        {
                            curr = curr.AddMinutes(1);
                            string path = basepath + "\\" + curr.Year + "\\" + curr.Month + "\\" + curr.Day + "\\" + curr.Hour;
                            if (!Directory.Exists(path))
                            {
                                curr = curr.AddMinutes(59 - curr.Minute);
                            }
                            else
                            {
                                // Folder names are unpadded numbers but the minute file uses two
                                // digits, matching GetPathFromSessionid, so minute 5 is 05.txt.
                                string file = basepath + "\\" + curr.Year + "\\" + curr.Month + "\\" + curr.Day + "\\" + curr.Hour + "\\" + curr.ToString("mm") + ".txt";
                                if (File.Exists(file))
                                {
                                    // Minute files older than an hour that the per-second pass did
                                    // not finalize are processed here.
                                    FinalizeLogFile(file);
                                    StatUtil.HandleException(new Exception("Log File Clenup - finalized " + file));
                                }
                            }
                        }
                    }
                    if (FileStreams.Count > 0)
                    {
                        string[] all;
                        // Keys are copied under the lock, so LogValidation can add streams while
                        // this array is walked.
                        lock (syncRoot) all = FileStreams.Keys.ToArray();
                        for (int i = 0; i < all.Length; i++)
                        {
                            string[] fileparts = all[i].Split('\\');
                            DateTime current = DateTime.Now;
                            // This local holds the current minute's path and hides the static
                            // field of the same name, which is why the check uses
                            // Logger.currentPath.
                            string currentPath = basepath + "\\" + current.Year + "\\" + current.Month + "\\" + current.Day + "\\" + current.Hour + "\\" + current.ToString("mm") + ".txt";
                            // A key is kept open only when it is both the last written path and
                            // the current minute's file. For example, at 10:15:30 after a write to
                            // 10\15.txt, 15.txt is kept and 14.txt is finalized; once the clock
                            // reaches 10:16, 15.txt no longer matches and is finalized too.
                            if (all[i] != Logger.currentPath || Logger.currentPath != currentPath)//lets not reopen the file we are currently writing to 
                            {
                                String key = all[i];
                                // Nothing is finalized during the first five seconds of any
                                // minute.
                                if (DateTime.Now.Second > 5)
                                {
                                    lock (syncRoot)
                                    {
                                        // Finalizing and removing under syncRoot keeps
                                        // LogValidation from writing to a stream while it is
                                        // closed. A later write to the same path opens a new
                                        // stream.
                                        FinalizeLogFile(key);
                                        if (FileStreams.ContainsKey(key))
                                        {
                                            FileStreams.Remove(key);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    StatUtil.HandleException(ex);
                }
                Thread.Sleep(1000);//thread clean up pass every 1 sec
            }
        }

        /// <summary>
        /// The five public entry points differ only in the state label they pass. These labels must
        /// match the keys of stateValues and the strings compared in FinalizeLogFile.
        /// </summary>
        public static void LogValidationPageInit(String sessionid, int rulessetid, string data, string ConnectionStringName, int ownerid, int domainid, string page, string ip, AnalysisResult  res)
        {
            LogValidation(sessionid, data, rulessetid, "page init", ConnectionStringName, ownerid, domainid, page, ip, res);
        }

        public static void LogSumbitionApprooval(String sessionid, int rulessetid, string data, string ConnectionStringName, int ownerid, int domainid, string page, string ip, AnalysisResult res)
        {
            LogValidation(sessionid, data, rulessetid, "submition aprooved", ConnectionStringName, ownerid, domainid, page, ip, res);
        }

        public static void LogSumbitionBlocked(String sessionid, int rulessetid, string data, string ConnectionStringName, int ownerid, int domainid, string page, string ip, AnalysisResult res)
        {
            LogValidation(sessionid, data, rulessetid, "submition blocked", ConnectionStringName, ownerid, domainid, page, ip, res);
        }

        public static void LogValidationApprooval(String sessionid, int rulessetid, string data, string ConnectionStringName, int ownerid, int domainid, string page, string ip, AnalysisResult res)
        {
            LogValidation(sessionid, data, rulessetid, "validation aprooved", ConnectionStringName, ownerid, domainid, page, ip, res);
        }

        public static void LogValidationBlocked(String sessionid, int rulessetid, string data, string ConnectionStringName, int ownerid, int domainid, string page, string ip, AnalysisResult res)
        {
            LogValidation(sessionid, data, rulessetid, "validation blocked", ConnectionStringName, ownerid, domainid, page, ip, res);
        }

        /// <summary>
        /// Writes one event line to the current minute's file; a connection name of "none" or an
        /// empty string skips logging. A null res records every score as 0 and the description as
        /// empty.
        /// </summary>
        private static void LogValidation(String sessionid, string data, int rulessetid, String state, String ConnectionStringName, int ownerid, int domainid, string page, string ip, AnalysisResult res)
        {
            if (ConnectionStringName == "none" || ConnectionStringName == "") return;

            int quality = 0, trust = 0, linktrust = 0, commentspaminst = 0, commercialintent = 0;
            string descr = "";
            if (res != null) 
            {
                quality = res.QualityScore;
                descr = res.FailedRulesDescription;
                trust = (int)res.TrustScore;
                linktrust = (int)res.ExternalLinksTrustScore;
                commercialintent = res.CommercialIntent;
                commentspaminst = res.SpamScore;
            }

            // Carriage returns, line feeds and tabs are escaped in data and page, and tabs in the
            // description become commas, so each event stays one line and each value stays one
            // tab-separated field.
            data = data.Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
            // Sixteen fields in this order: timestamp as yyyyMMddHHmmss, session, rules set,
            // state, connection name, owner, domain, page, data, IP, quality, failed rules, trust,
            // link trust, commercial intent and spam score. FinalizeLogFile indexes by this order,
            // and GetSessionLog names fields by it.
            string bytes = DateTime.Now.ToString("yyyyMMddHHmmss") + "\t" + sessionid.ToString() + "\t" + rulessetid.ToString() + "\t" + state + "\t" + ConnectionStringName + "\t" + ownerid + "\t" + domainid + "\t" + page.Replace("\t", "\\t") + "\t" + data + "\t" + ip + "\t" + quality + "\t" + descr.Replace('\t', ',') + "\t" + trust + "\t" + linktrust + "\t" + commercialintent + "\t" + commentspaminst;

            // The true flag only affects GetPreamble; GetBytes adds no byte-order mark to each
            // line.
            byte[] bytes2 = (new UTF8Encoding(true)).GetBytes(bytes + "\r\n");

            // The path is chosen and the write made under one lock, so the maintenance loop cannot
            // close the stream in between, and currentPath always names the file last written.
            lock (syncRoot)
            {
                string path = GetPathFromSessionid(sessionid);

                Logger.currentPath = path;
                GetFileStreamFromPath(path).Write(bytes2, 0, bytes2.Length);
            }
        }
        // This and GetPathFromSessionid are called only by LogValidation, which holds syncRoot.
        private static FileStream GetFileStreamFromPath(string path)
        {
            // Opens each minute path once in Append mode and keeps the stream open until the
            // maintenance loop finalizes it.
            FileStream stream = null;

            if (!FileStreams.TryGetValue(path, out stream))
            {
                stream = new FileStream(path, FileMode.Append, FileAccess.Write);
                FileStreams.Add(path, stream);
            }

            return stream;
        }
        

        /// <summary>
        /// Builds the current minute's path from the clock. For example, hour 9 and minute 5 give
        /// basepath\Year\Month\Day\9\05.txt. The folders are checked only when the hour stamp
        /// changes.
        /// </summary>
        private static string GetPathFromSessionid(string sessionid)
        {
            DateTime current = DateTime.Now;

            if (lastBuildDirectory != current.ToString("yyyyMMddHH"))
            {
                if (!Directory.Exists(basepath + "\\" + current.Year))
                {
                    Directory.CreateDirectory(basepath + "\\" + current.Year);
                }

                if (!Directory.Exists(basepath + "\\" + current.Year + "\\" + current.Month))
                {
                    Directory.CreateDirectory(basepath + "\\" + current.Year + "\\" + current.Month);
                }

                if (!Directory.Exists(basepath + "\\" + current.Year + "\\" + current.Month + "\\" + current.Day))
                {
                    Directory.CreateDirectory(basepath + "\\" + current.Year + "\\" + current.Month + "\\" + current.Day);
                }

                if (!Directory.Exists(basepath + "\\" + current.Year + "\\" + current.Month + "\\" + current.Day))
                {
                    Directory.CreateDirectory(basepath + "\\" + current.Year + "\\" + current.Month + "\\" + current.Day);
                }

                if (!Directory.Exists(basepath + "\\" + current.Year + "\\" + current.Month + "\\" + current.Day + "\\" + current.Hour))
                {
                    Directory.CreateDirectory(basepath + "\\" + current.Year + "\\" + current.Month + "\\" + current.Day + "\\" + current.Hour);
                }

                // Set once the folders exist.
                lastBuildDirectory = current.ToString("yyyyMMddHH");
            }

            return basepath + "\\" + current.Year + "\\" + current.Month + "\\" + current.Day + "\\" + current.Hour + "\\" + current.ToString("mm") + ".txt";
        }

        

        /// <summary>
        /// Rank of each state, filled by LoadConstantData; a higher rank counts as worse when
        /// worststate is updated.
        /// </summary>
        static Dictionary<String, int> stateValues = new Dictionary<string, int>();


        /// <summary>
        /// Turns one minute file into summary rows and per-session files, then deletes the minute
        /// file. Callers remove the FileStreams entry themselves; this method only closes the
        /// stream.
        /// </summary>
        private static void FinalizeLogFile(string path)
        {
            // Errors on close are ignored so finalization can still read the file.
            if (FileStreams.ContainsKey(path))
            {
                try
                {
                    FileStreams[path].Close();
                }
                catch (Exception)
                {
                }
            }

            // A file that is already gone, for example one finalized and deleted earlier, is
            // skipped.
            if (!File.Exists(path)) return;

            // prep is the folder of the minute file with a trailing backslash, so session files
            // land beside it as basepath\Y\M\D\H\<sessionid>.txt.
            string prep = "";
            string[] dirs = path.Split('\\');
            for (int i = 0; i < dirs.Length - 1; i++)
            {
                prep = prep + dirs[i] + "\\";
            }

            Dictionary<string, Dictionary<string, string>> toinsert = new Dictionary<string, Dictionary<string, string>>();
            string[] lines = File.ReadAllLines(path);
            foreach (String line in lines)
            {
                String[] data = line.Split('\t');
                // Lines with fewer than 12 fields are reported and skipped; lines with 12 to 15
                // fields are accepted, and the missing scores read as 0.
                if (data.Length < 12)
                {
                    StatUtil.HandleException(new Exception("Logger skipped line:\r\n" + line + "\r\nIn file: " + path));
                }
                else
                {
                        String ts = data[0];
                        String sessionid = data[1];
                        String rsid = data[2];
                        String lineState = data[3];
                        string ConnectionStringName = data[4];
                        if (ConnectionStringName == "none" || ConnectionStringName == "") continue;
                        String ownerid = data[5];
                        String domainid = data[6];
                        String page = data[7];
                        // Keeps only the text between "[param]page=" and the next "[param]", so
                        // "x[param]page=home[param]y" becomes "home".
                        if (page.Contains("[param]page="))
                        {
                            page = page.Split(new string[] { "[param]page=" }, StringSplitOptions.None)[1].Split(new string[] { "[param]" }, StringSplitOptions.None)[0];
                        }
                        String usertext = data[8];
                        String ip = data[9];
                        // TryParse leaves 0 when the field is not a number.
                        int quality = 0; Int32.TryParse(data[10], out quality);
                        string failedrulesdesc = data[11];

                        //new fields
                        long ts2 = Int64.Parse(ts);
                        // Each optional score is read only when the line is long enough to hold
                        // it. Int64.Parse of the timestamp above throws on a bad value; that stops
                        // the whole file before File.Delete, so the file stays for the hourly
                        // sweep.
                        int trust = 0; if (data.Length > 12) Int32.TryParse(data[12], out trust);
                        int linktrust = 0; if (data.Length > 13) Int32.TryParse(data[13], out linktrust);
                        int commercialintent = 0; if (data.Length > 14) Int32.TryParse(data[14], out commercialintent);
                        int commentspaminst = 0; if (data.Length > 15) Int32.TryParse(data[15], out commentspaminst);

                        string fullpath = prep + sessionid + ".txt";
                        Dictionary<string, string> temp = null;

                        // Grouped by session file plus page, so each minute file gives one summary
                        // row per session and page.
                        if (!toinsert.TryGetValue(fullpath + "_" + page, out temp))
                        {
                            // The first line seeds every aggregate from its own values, while
                            // submitionresult starts as "page init" whatever the line's state.
                            temp = new Dictionary<string, string>();
                            toinsert.Add(fullpath + "_" + page, temp);
                            temp.Add("fullpath", fullpath);
                            temp.Add("sessionid", sessionid);
                            temp.Add("ownerid", ownerid);
                            temp.Add("domainid", domainid);
                            temp.Add("rsid", rsid);
                            temp.Add("firsttime", ts);
                            temp.Add("lasttime", ts);
                            temp.Add("beststate", lineState);
                            temp.Add("worststate", lineState);
                            temp.Add("text", usertext);
                            temp.Add("submitionresult", "page init");

                            temp.Add("validationresulpassedtcount", "0");
                            temp.Add("validationresulfailedtcount", "0");
                            temp.Add("ConnectionStringName", ConnectionStringName);
                            temp.Add("page", page);
                            temp.Add("ip", ip);
                            temp.Add("bestquality", quality.ToString());
                            temp.Add("failedrulesdesc", failedrulesdesc);
                            temp.Add("lineind", "1");

                            temp.Add("besttrust", trust.ToString());
                            temp.Add("worsttrust", trust.ToString());
                            temp.Add("bestlinktrust", linktrust.ToString());
                            temp.Add("worstlinktrust", linktrust.ToString());
                            temp.Add("heighestcommercialintent", commercialintent.ToString());
                            temp.Add("highestcommentspamprob", commentspaminst.ToString());
                            temp.Add("lowestcommentspamprob", commentspaminst.ToString());
                            temp.Add("worstquality", quality.ToString());
                        }
                        else
                        {
                            // yyyyMMddHHmmss stamps sort in time order when compared as numbers.
                            if (ts2 > Int64.Parse(temp["lasttime"])) temp["lasttime"] = ts; //check date
                            if (ts2 < Int64.Parse(temp["firsttime"])) temp["firsttime"] = ts; //check date

                            int prevMaxQuality = Int32.Parse(temp["bestquality"]);
                            int prevMinQuality = Int32.Parse(temp["worstquality"]);

                            int prevMaxTrust = Int32.Parse(temp["besttrust"]);
                            int prevMinTrust = Int32.Parse(temp["worsttrust"]);

                            int prevMaxLinkTrust = Int32.Parse(temp["bestlinktrust"]);
                            int prevMinLinkTrust = Int32.Parse(temp["worstlinktrust"]);

                            int prevMaxCommercialIntent = Int32.Parse(temp["heighestcommercialintent"]);

                            int prevMinCommentSpamProb = Int32.Parse(temp["lowestcommentspamprob"]);
                            int prevMaxCommentSpamProb = Int32.Parse(temp["highestcommentspamprob"]);


                            temp["besttrust"] = Math.Max(prevMaxTrust, trust).ToString();
                            // Worst trust is replaced when lower or when the stored value is 0, so
                            // a stored 0 acts as unset: stored 0 and trust 40 gives 40.
                            if (prevMinTrust > trust || prevMinTrust == 0) temp["worsttrust"] = trust.ToString(); //check trust min
                            temp["bestlinktrust"] = Math.Max(prevMaxLinkTrust, linktrust).ToString();
                            // Worst link trust is replaced only when lower and the stored value is
                            // not negative.
                            if (prevMinLinkTrust > linktrust && prevMinLinkTrust >= 0) temp["worstlinktrust"] = linktrust.ToString(); //check min
                            temp["heighestcommercialintent"] = Math.Max(prevMaxCommercialIntent, commercialintent).ToString();
                            temp["highestcommentspamprob"] = Math.Max(prevMaxCommentSpamProb, commentspaminst).ToString();
                            temp["lowestcommentspamprob"] = Math.Min(prevMinCommentSpamProb, commentspaminst).ToString();

                            temp["worstquality"] = Math.Min(prevMinQuality, quality).ToString();
                            temp["bestquality"] = Math.Max(prevMaxQuality, quality).ToString();

                            // Text and failed-rule description follow the last line of the group
                            // in file order.
                            temp["text"] = usertext;
                            temp["failedrulesdesc"] = failedrulesdesc;


                            prevMaxQuality = quality;
                            // For any state other than page init: the first such state replaces a
                            // submitionresult of "page init", beststate takes the latest state,
                            // and worststate keeps the highest rank. For example, stored
                            // "validation aprooved" (1) and line "submition blocked" (3) give
                            // "submition blocked". The ranks come from stateValues, so
                            // LoadConstantData must have run first.
                            if (lineState != "page init")
                            {
                                if (temp["submitionresult"] == "page init") temp["submitionresult"] = lineState;
                                temp["beststate"] = lineState;
                                if (Logger.stateValues[temp["worststate"]] < Logger.stateValues[lineState])
                                {
                                    temp["worststate"] = lineState;
                                }
                            }
                            temp["text"] = usertext;
                            temp["page"] = page;
                        }

                        // Validation and submission approvals add to the passed count; validation
                        // blocks, page inits and submission blocks add to the failed count.
                        if (lineState == "validation aprooved") //count
                        {
                            int cnt = Int32.Parse(temp["validationresulpassedtcount"]);
                            temp["validationresulpassedtcount"] = (cnt + 1).ToString();
                        }
                        if (lineState == "nosubmition" && temp["submitionresult"] == "page init")
                        {
                            temp["submitionresult"] = lineState;
                        }
                        if (lineState == "validation blocked" || lineState == "page init")//count
                        {
                            int cnt = Int32.Parse(temp["validationresulfailedtcount"]);
                            temp["validationresulfailedtcount"] = (cnt + 1).ToString();
                        }
                        if (lineState == "submition blocked")
                        {
                            int cnt = Int32.Parse(temp["validationresulfailedtcount"]);
                            temp["validationresulfailedtcount"] = (cnt + 1).ToString();
                            // A blocked submission sets "blocked" unless an approval came first,
                            // while an approval always sets "aprooved", so one approval in the
                            // group decides the result.
                            if (temp["submitionresult"] != "aprooved")
                            {
                                temp["submitionresult"] = "blocked";
                            }
                        }
                        if (lineState == "submition aprooved")
                        {
                            int cnt = Int32.Parse(temp["validationresulpassedtcount"]);
                            temp["validationresulpassedtcount"] = (cnt + 1).ToString();
                            temp["submitionresult"] = "aprooved";
                            temp["text"] = usertext;
                        }


                        // Raw lines are stored in order as line1, line2 and so on, and written out
                        // after the insert.
                        int lineind = Int32.Parse(temp["lineind"]);
                        temp.Add("line" + lineind, line);
                        temp["lineind"] = (lineind + 1).ToString();
                }
            }

            foreach (KeyValuePair<string, Dictionary<string, string>> all in toinsert)
            {
                Dictionary<string, string> res = all.Value;
                // The session path is passed to the procedure relative to basepath.
                string pathBeforeDBCheck = res["fullpath"].Replace(basepath, "");
                string fullpath = res["fullpath"];
                // Argument order must match the parameters of sp_Logs_Insert; every value is
                // passed as a quoted string.
                String sql = "sp_Logs_Insert '" + StatUtil.SafeDBString(res["ownerid"]) + "','" + StatUtil.SafeDBString(res["domainid"]) + "','" + StatUtil.SafeDBString(res["page"]) + "','" +
                MachineSpecificURI + "','" + StatUtil.SafeDBString(pathBeforeDBCheck) + "','" + StatUtil.SafeDBString(res["sessionid"]) + "','" + StatUtil.SafeDBString(res["rsid"]) + "','" +
                StatUtil.SafeDBString(res["beststate"]) + "','" + StatUtil.SafeDBString(res["worststate"]) +
                "','" + StatUtil.SafeDBString(res["submitionresult"]) + "','" + StatUtil.SafeDBString(res["validationresulpassedtcount"]) + "','" + StatUtil.SafeDBString(res["validationresulfailedtcount"]) + "','" + StatUtil.SafeDBString(DateStringToDBDateString(res["firsttime"])) + "','" + StatUtil.SafeDBString(DateStringToDBDateString(res["lasttime"])) +
                "','" + StatUtil.SafeDBString(res["text"]) + "','" + StatUtil.SafeDBString(res["bestquality"]) + "','" + StatUtil.SafeDBString(res["failedrulesdesc"]) + "','" + StatUtil.SafeDBString(res["ip"]) + "','" + StatUtil.SafeDBString(res["worstquality"]) +
                "','" + StatUtil.SafeDBString(res["besttrust"]) + "','" + StatUtil.SafeDBString(res["worsttrust"]) + "','" + StatUtil.SafeDBString(res["bestlinktrust"]) + "','" + StatUtil.SafeDBString(res["worstlinktrust"]) + "','" + StatUtil.SafeDBString(res["heighestcommercialintent"]) + "','" + StatUtil.SafeDBString(res["lowestcommentspamprob"]) + "','" + StatUtil.SafeDBString(res["highestcommentspamprob"]) + "'";

                string returnedID = "";
                try
                {
                    // Exceptions are reported with the SQL text attached, and returnedID stays
                    // empty.
                    returnedID = StatUtil.ExecuteLog(sql, res["ConnectionStringName"]);
                }
                catch (Exception ex)
                {
                    StatUtil.HandleException(new Exception("SQL error:" + sql, ex));
                }

                int ret = 0;
                // A failed insert returns nothing: the lines then stay in the session's own file.
                if (returnedID != "" && !Int32.TryParse(returnedID, out ret))
                {
                    // A reply that is not a number becomes a path under basepath with no separator
                    // added, so it must start with a backslash, as in "\x\y.txt". A numeric reply
                    // keeps the session file.
                    fullpath = basepath + returnedID;
                }
                string destAllText = "";

                // Appends line1, line2 and so on until the first missing index.
                for (int i = 1; res.TryGetValue("line" + i, out destAllText); i++)
                {
                    File.AppendAllText(fullpath, destAllText + "\r\n");
                }
            }

            // The minute file is deleted even when inserts failed, because the raw lines have
            // already been copied to session files.
            File.Delete(path);
        }

        /// <summary>
        /// Reformats a yyyyMMddHHmmss stamp as yyyy-MM-dd HH:mm:ss; a string shorter than 14
        /// characters throws ArgumentOutOfRangeException.
        /// </summary>
        private static string DateStringToDBDateString(string d)
        {
            return d.Substring(0, 4) + "-" + d.Substring(4, 2) + "-" + d.Substring(6, 2) + " " + d.Substring(8, 2) + ":" + d.Substring(10, 2) + ":" + d.Substring(12, 2);
        }

        /// <summary>
        /// Must run once before logging starts: a second call throws ArgumentException on the
        /// duplicate keys. It also starts the maintenance thread.
        /// </summary>
        public static void LoadConstantData()
        {
            stateValues.Add("page init", -1);
            stateValues.Add("submition aprooved", 0);
            stateValues.Add("validation aprooved", 1);
            stateValues.Add("validation blocked", 2);
            stateValues.Add("submition blocked", 3);
            if (!inited) MaintainanceLoopInit();
        }

        /// <summary>
        /// Stops the loop, then finalizes every open file under the lock. FinalizeLogFile does not
        /// change FileStreams, so enumerating the dictionary here is allowed, and the entries stay
        /// in it.
        /// </summary>
        public static void SaveConstantData()
        {
            running = false;
            lock (syncRoot)
            {
                foreach (KeyValuePair<string, FileStream> str in FileStreams)
                {
                    FinalizeLogFile(str.Key);
                }
            }
        }

        /// <summary>
        /// Returns a "SessionLog":[...] fragment with no outer braces, so the caller must embed it
        /// in an object. Each line becomes one object holding ind and then fields named by position
        /// from parametersnames, so a line with more than 16 fields runs past that array.
        /// </summary>
        public static string GetSessionLog(string path, string ind)
        {
            string[] lines = File.ReadAllLines(basepath + "\\" + path);
            string[] parametersnames = { "TimeStamp", "SessionKey", "RulesSetID", "State", "ConnectionStringName", "OwnerID", "DomainID", "Page", "Data", "IP", "Quality", "Summary", "Trust", "LinkTrust", "CommercialIntent", "CommentSpam" };


            StringBuilder sb = new StringBuilder();
            sb.Append('"');
            sb.Append("SessionLog");
            sb.Append('"');
            sb.Append(":[");

            for (int i = 0; i < lines.Length; i++)
            {
                sb.Append("{");

                sb.Append('"');
                sb.Append("ind");
                sb.Append('"');
                sb.Append(":");
                sb.Append('"');
                sb.Append(ind);
                sb.Append('"');
                sb.Append(",");

                string[] pars = lines[i].Split('\t');

                for (int j = 0; j < pars.Length; j++)
                {
                    sb.Append('"');
                    sb.Append(parametersnames[j]);
                    sb.Append('"');
                    sb.Append(":");
                    sb.Append('"');
                    sb.Append(pars[j].Replace("\\", "\\\\").Replace("\"", "\\\"")).Replace("'", "&quot;");
                    sb.Append('"');
                    sb.Append(",");
                }

                // Drops the trailing comma after the last field.
                sb.Remove(sb.Length - 1, 1);

                sb.Append("},");
            }
            // Drops the comma after the last object.
            sb.Remove(sb.Length - 1, 1);
            sb.Append("]");

            return sb.ToString();
        }
    }
}
