/*
 * Turns HTML or plain text into a flat string of lowercase words, with ',' between words and '.,'
 * at sentence breaks, while skipping tag, script and style content and cutting HTML entities back
 * out. Tokenize walks the text once and keeps a ten-character window of recent characters. In
 * non-sample runs, when that window or the next character looks like part of an address, it hands
 * a short slice to LookForSpecialTokensNear, whose regex callbacks mval and uval fill eMails and
 * Urls. With LargestBody set, body text is also split at block tags into TextsByLength, and
 * TextByLargeToSmall builds the result from the longest segments first. The instance keeps its
 * collections and wordcount between calls, so each Tokenize call adds to what earlier calls left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalvoVel.SkepticClassifier
{
    public class Tokenizer
    {
        /// <summary>
        /// Address pattern: a local part of letters, digits and allowed symbols, then '@', then one
        /// or more dot-ended labels and a final label. It is applied with IgnoreCase, so upper-case
        /// addresses match too.
        /// </summary>
        public const string patternmail = @"[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?";
        /// <summary>
        /// URL pattern: optional scheme and '//', optional user:password@, dotted host labels
        /// ending in a 2–4 character label, then optional port, path, query and fragment. A bare
        /// host such as 'example.com' matches, so uval has to supply a scheme before parsing.
        /// </summary>
        public const string patternurl = @"(([\w]+:)?//)?(([\d\w]|%[a-fA-F\d]{2,2})+(:([\d\w]|%[a-fA-F\d]{2,2})+)?@)?([\d\w][-\d\w]{0,253}[\d\w]?\.)+[\w]{2,4}(:[\d]+)?(/([-+_~.\d\w]|,|\w|%[a-fA-F\d]{2,2})*)*(\?(&?([-+_~.\d\w\[\]]|%[a-fA-F\d]{2,2})=?)*)?(#([-+_~.\d\w]|%[a-fA-F\d]{2,2})*)?";
        public const string patterndisguisedurl = @"wdot|w[\W|_]+w[\W|_]+w|[^w]w[\W|_]+ww|[^w]ww[\W|_]+w|h[\W|_]+t[\W|_]+t[\W|_]+p|c[\W|_]+o[\W|_]+m|[\W|_]+n[\W|_]+e[\W|_]+t|[\W|_]+o[\W|_]+r[\W|_]+g|[\W|_]+i[\W|_]+n[\W|_]+f[\W|_]+o|[\W|_]+x[\W|_]+x[\W|_]+x|[\W|_]+b[\W|_]+i[\W|_]+z|[\W|_]+e[\W|_]+d[\W|_]+u|[\W|_]+g[\W|_]+o[\W|_]+v|[\W|_]+m[\W|_]+i[\W|_]+l|[\W|_]+t[\W|_]+e[\W|_]+l|[\W|_]+p[\W|_]+r[\W|_]+o|[\W|_]+i[\W|_]+n[\W|_]+t|[\W|_]+c[\W|_]+a[\W|_]+t|[\W|_]+a[\W|_]+s[\W|_]+i[\W|_]+a|[\W|_]+n[\W|_]+a[\W|_]+m[\W|_]+e|[\W|_]+t[\W|_]+r[\W|_]+a[\W|_]+v[\W|_]+l|wwwdot|dotkom|[^\w.\r\n _]co[^\w.\r\n _]|[^\w.\r\n _]com[^\w.\r\n _]";
        /// <summary>
        /// Keyed exactly like Urls. Each value is the length of the whole text being tokenized when
        /// that URL was first seen, and entries are added only in non-sample runs.
        /// </summary>
        public Dictionary<string, int> UrlsSourceTextsLength = new Dictionary<string, int>();
        /// <summary>
        /// Maps the normalized URI string (Uri.ToString with dots trimmed) to the first match that
        /// produced it. The Match's Index counts from the start of the scanned slice, not from the
        /// start of the text.
        /// </summary>
        public Dictionary<string, Match> Urls = new Dictionary<string, Match>();

        /// <summary>
        /// Final dot-separated pieces of a URL that mark it as a media, script or style file. uval
        /// compares the last piece lowercased and drops such URLs without recording them.
        /// </summary>
        public static string[] ignore = {
                                              "png"
                                              ,"ico"
                                              ,"bmp"
                                              ,"jpg"
                                              ,"gif"
                                              ,"tiff"
                                              ,"mp3"
                                              ,"aiff"
                                              ,"m4a"
                                              ,"wav"
                                              ,"js"

                                              ,"css"
                                              ,"wmv"
                                              ,"mov"
                                              ,"mp4"
                                              ,"m4v"
                                          };
        /// <summary>
        /// Top-level domain labels, each with a leading dot and in upper case. uval tests '.' plus
        /// the uppercased last host label against this list by exact, linear match, and a label not
        /// listed here makes the URL invalid.
        /// </summary>
        public static string[] exts = {           
                                         ".AC",
                                         ".AD",
                                         ".AE",
                                         ".AERO",
                                         ".AF",
                                         ".AG",
                                         ".AI",
                                         ".AL",
                                         ".AM",
                                         ".AN",
                                         ".AO",
                                         ".AQ",
                                         ".AR",
                                         ".ARPA",
                                         ".AS",
                                         ".ASIA",
                                         ".AT",
                                         ".AU",
                                         ".AW",
                                         ".AX",
                                         ".AZ",
                                         ".BA",
                                         ".BB",
                                         ".BD",
                                         ".BE",
                                         ".BF",
                                         ".BG",
                                         ".BH",
                                         ".BI",
                                         ".BIZ",
                                         ".BJ",
                                         ".BL",
                                         ".BM",
                                         ".BN",
                                         ".BO",
                                         ".BQ",
                                         ".BR",
                                         ".BS",
                                         ".BT",
                                         ".BV",
                                         ".BW",
                                         ".BY",
                                         ".BZ",
                                         ".CA",
                                         ".CAT",
                                         ".CC",
                                         ".CD",
                                         ".CF",
                                         ".CG",
                                         ".CH",
                                         ".CI",
                                         ".CK",
                                         ".CL",
                                         ".CM",
                                         ".CN",
                                         ".CO",
                                         ".COM",
                                         ".COOP",
                                         ".CR",
                                         ".CU",
                                         ".CV",
                                         ".CW",
                                         ".CX",
                                         ".CY",
                                         ".CZ",
                                         ".DE",
                                         ".DJ",
                                         ".DK",
                                         ".DM",
                                         ".DO",
                                         ".DZ",
                                         ".EC",
                                         ".EDU",
                                         ".EE",
                                         ".EG",
                                         ".EH",
                                         ".ER",
                                         ".ES",
                                         ".ET",
                                         ".EU",
                                         ".FI",
                                         ".FJ",
                                         ".FK",
                                         ".FM",
                                         ".FO",
                                         ".FR",
                                         ".GA",
                                         ".GB",
                                         ".GD",
                                         ".GE",
                                         ".GF",
                                         ".GG",
                                         ".GH",
                                         ".GI",
                                         ".GL",
                                         ".GM",
                                         ".GN",
                                         ".GOV",
                                         ".GP",
                                         ".GQ",
                                         ".GR",
                                         ".GS",
                                         ".GT",
                                         ".GU",
                                         ".GW",
                                         ".GY",
                                         ".HK",
                                         ".HM",
                                         ".HN",
                                         ".HR",
                                         ".HT",
                                         ".HU",
                                         ".ID",
                                         ".IE",
                                         ".IL",
                                         ".IM",
                                         ".IN",
                                         ".INFO",
                                         ".INT",
                                         ".IO",
                                         ".IQ",
                                         ".IR",
                                         ".IS",
                                         ".IT",
                                         ".JE",
                                         ".JM",
                                         ".JO",
                                         ".JOBS",
                                         ".JP",
                                         ".KE",
                                         ".KG",
                                         ".KH",
                                         ".KI",
                                         ".KM",
                                         ".KN",
                                         ".KP",
                                         ".KR",
                                         ".KW",
                                         ".KY",
                                         ".KZ",
                                         ".LA",
                                         ".LB",
                                         ".LC",
                                         ".LI",
                                         ".LK",
                                         ".LR",
                                         ".LS",
                                         ".LT",
                                         ".LU",
                                         ".LV",
                                         ".LY",
                                         ".MA",
                                         ".MC",
                                         ".MD",
                                         ".ME",
                                         ".MF",
                                         ".MG",
                                         ".MH",
                                         ".MIL",
                                         ".MK",
                                         ".ML",
                                         ".MM",
                                         ".MN",
                                         ".MO",
                                         ".MOBI",
                                         ".MP",
                                         ".MQ",
                                         ".MR",
                                         ".MS",
                                         ".MT",
                                         ".MU",
                                         ".MUSEUM",
                                         ".MV",
                                         ".MW",
                                         ".MX",
                                         ".MY",
                                         ".MZ",
                                         ".NA",
                                         ".NAME",
                                         ".NC",
                                         ".NE",
                                         ".NET",
                                         ".NF",
                                         ".NG",
                                         ".NI",
                                         ".NL",
                                         ".NO",
                                         ".NP",
                                         ".NR",
                                         ".NU",
                                         ".NZ",
                                         ".OM",
                                         ".ORG",
                                         ".PA",
                                         ".PE",
                                         ".PF",
                                         ".PG",
                                         ".PH",
                                         ".PK",
                                         ".PL",
                                         ".PM",
                                         ".PN",
                                         ".PR",
                                         ".PRO",
                                         ".PS",
                                         ".PT",
                                         ".PW",
                                         ".PY",
                                         ".QA",
                                         ".RE",
                                         ".RO",
                                         ".RS",
                                         ".RU",
                                         ".RW",
                                         ".SA",
                                         ".SB",
                                         ".SC",
                                         ".SD",
                                         ".SE",
                                         ".SG",
                                         ".SH",
                                         ".SI",
                                         ".SJ",
                                         ".SK",
                                         ".SL",
                                         ".SM",
                                         ".SN",
                                         ".SO",
                                         ".SR",
                                         ".ST",
                                         ".SU",
                                         ".SV",
                                         ".SX",
                                         ".SY",
                                         ".SZ",
                                         ".TC",
                                         ".TD",
                                         ".TEL",
                                         ".TF",
                                         ".TG",
                                         ".TH",
                                         ".TJ",
                                         ".TK",
                                         ".TL",
                                         ".TM",
                                         ".TN",
                                         ".TO",
                                         ".TP",
                                         ".TR",
                                         ".TRAVEL",
                                         ".TT",
                                         ".TV",
                                         ".TW",
                                         ".TZ",
                                         ".UA",
                                         ".UG",
                                         ".UK",
                                         ".UM",
                                         ".US",
                                         ".UY",
                                         ".UZ",
                                         ".VA",
                                         ".VC",
                                         ".VE",
                                         ".VG",
                                         ".VI",
                                         ".VN",
                                         ".VU",
                                         ".WF",
                                         ".WS",
                                         ".测试",
                                         ".परीक्षा",
                                         ".한국",
                                         ".ভারত",
                                         ".বাংলা",
                                         ".ИСПЫТАНИЕ",
                                         ".СРБ",
                                         ".테스트",
                                         ".சிங்கப்பூர்",
                                         ".中国",
                                         ".中國",
                                         ".భారత్",
                                         ".ලංකා",
                                         ".測試",
                                         ".ભારત",
                                         ".भारत",
                                         ".آزمایشی",
                                         ".பரிட்சை",
                                         ".УКР",
                                         ".香港",
                                         ".ΔΟΚΙΜΉ",
                                         ".إختبار",
                                         ".台湾",
                                         ".台灣",
                                         ".الجزائر",
                                         ".اليمن",
                                         ".عمان",
                                         ".ایران",
                                         ".امارات",
                                         ".پاکستان",
                                         ".الاردن",
                                         ".بھارت",
                                         ".المغرب",
                                         ".السعودية",
                                         ".გე",
                                         ".ไทย",
                                         ".سورية",
                                         ".РФ",
                                         ".تونس",
                                         ".ਭਾਰਤ",
                                         ".مصر",
                                         ".قطر",
                                         ".இலங்கை",
                                         ".இந்தியா",
                                         ".新加坡",
                                         ".فلسطين",
                                         ".テスト",
                                         ".XXX",
                                         ".YE",
                                         ".YT",
                                         ".ZA",
                                         ".ZM",
                                         ".ZW"
                                     };

        /// <summary>
        /// Input of the current Tokenize call, kept so uval can record its length.
        /// </summary>
        private string Text = "";
        /// <summary>
        /// Lowercased addresses found by mval, each stored once, in order of discovery.
        /// </summary>
        public List<string> eMails = new List<string>();
        /// <summary>
        /// Counts words ended by a space, a tag or a sentence break. Tokenize does not reset it, so
        /// in a later call on the same instance the sample cut-off is reached sooner.
        /// </summary>
        public int wordcount = 0;
        /// <summary>
        /// Mode of the current call. True skips address scanning and lets Tokenize stop early, and
        /// uval reads it to decide whether to record a text length.
        /// </summary>
        bool Sample = true;

        /// <summary>
        /// Replacement callback for the URL regex. It parses the match as a URI and keeps only
        /// hosts whose last label is a known top-level domain and whose URL does not end in an
        /// ignored extension. It records the first sighting in Urls. It returns "url" in most
        /// cases, an empty string when no parse works, and the match text itself for short
        /// word-like hits.
        /// </summary>
        public string uval(Match m)
        {
            Uri u;
            string mstr;
            
            // A match that starts more than 200 characters into the scanned slice is replaced but
            // not recorded. The slice is at most 255 characters long, so this covers only its
            // tail.
            if (m.Index > 200) return "url";

            if (!Uri.TryCreate(( mstr = m.Value.Trim('.').Trim(',') ), UriKind.Absolute, out u))
                if (!Uri.TryCreate("http://" + mstr, UriKind.Absolute, out u))
                    if (!Uri.TryCreate("http://www." + mstr, UriKind.Absolute, out u)) return "";

            string uh = u.GetComponents(UriComponents.Host, UriFormat.SafeUnescaped);
            // Host labels: 'news.example.co.uk' gives four labels, and the first of them becomes
            // subdo.
            string[] s = uh.Split('.');
            string subdo = s.Length > 2 ? s[0] : "";
            if (!string.IsNullOrEmpty(subdo)) uh = uh.Replace(subdo + ".", "");

            // Takes the last label, widened to the last two when the host has three or more labels
            // and the second-to-last has at most three characters. Otherwise a one-character last
            // label, as in 'a.b', ends here with "url" and nothing is recorded.
            var dom = s[s.Length - 1];
            if (s.Length > 2 && s[s.Length - 2].Length <= 3) { 
                dom = s[s.Length - 2] + "." + dom;//eg .ma.us
            }
            else if (dom.Length < 2) {
                return "url";
            }

            //IANA's Root Zone Database http://www.iana.org/domains/root/db
            bool valid = true;
            // Upper-cased last label, reused by the short-word test further down.
            string lasttopdo = s[s.Length - 1].ToUpper();
            // Validity rests on the last label alone: '.' plus lasttopdo must be in exts. For
            // 'shop.example.de' that is '.DE', which is listed. For 'file.exe' it is '.EXE', which
            // is not, so the match becomes "url" and is dropped.
            if (exts.Contains("." + s[s.Length - 1].ToUpper()))
            {
                if (s.Length > 2 && s[s.Length - 2].Length <= 3)
                {
                    if ( !exts.Contains("." + s[s.Length - 1].ToUpper()) )
                        valid = false;
                }
                    
            }
            else valid = false;

            if (!valid)return "url";

            string[] ss = u.ToString().Split('.');
            if (ignore.Contains(ss.Last<string>().ToLower())) return "url";

            // A short match (under 13 characters) with no 'http' or 'www' prefix, whose last label
            // is also a common short word, is left in place as plain text and not recorded.
            // Example: 'go.to' has 5 characters and last label 'TO', so uval returns 'go.to'.
            if (((mstr.Length < 13 && !mstr.StartsWith("http") && !mstr.StartsWith("www")) && 
                (lasttopdo == "IN" || lasttopdo == "ON" || lasttopdo == "INFO" || lasttopdo == "AS" || lasttopdo == "AM" ||
                lasttopdo == "AN" || lasttopdo == "AT" || lasttopdo == "TO" || lasttopdo == "IT" || lasttopdo == "NO" || lasttopdo == "SO" )))
            {
                return mstr;
            }

            // Only the first match for a given normalized URL is stored, so repeated sightings
            // neither throw on Add nor replace the stored Match. UrlsSourceTextsLength gets the
            // same key in the same step, but only outside sample runs.
            if(!Urls.ContainsKey(u.ToString().Trim('.')))
            {
                Urls.Add(u.ToString().Trim('.'),m);
                if (!Sample) UrlsSourceTextsLength.Add(u.ToString().Trim('.'), Text.Length);
            }
            return "url";
        }

        /// <summary>
        /// Replacement callback for the address regex. It stores the lowercased address once and
        /// replaces it with "mail", which keeps its domain out of the URL pass that runs on the
        /// same slice afterwards.
        /// </summary>
        public string mval(Match m)
        {
            if (!eMails.Contains(m.Value.ToLower()))
            {
                eMails.Add(m.Value.ToLower());
            }

            return "mail";
        }

        /// <summary>
        /// Shorthand with a sample limit of 1000 words.
        /// </summary>
        public string Tokenize(string text, bool sample)
        {
            return Tokenize(text, 1000, sample);
        }

        /// <summary>
        /// Makes a single pass over the text. The first switch maintains the ten-character window,
        /// the script/style flag and entity removal, and may start an address scan. The second
        /// switch writes tokens into w and l. It returns the token string with ',.' appended, or an
        /// error string instead of throwing.
        /// </summary>
        public string Tokenize(string text, int samplewordcount, bool sample)
        {
            try
            {
                // Stored on the instance because uval reads Text and Sample during the scans
                // started below.
                Text = text;
                Sample = sample;
                // Body characters counted since the last block-tag cut; 0 means there is no
                // segment to store.
                int bodylength = 0;
                // w holds the whole token output; l holds only the current block segment used in
                // LargestBody mode.
                StringBuilder w = null, l = null;
                w = new StringBuilder(5000);
                // 'w' means inside a word, ',' right after a word separator, and '.' after a
                // sentence break or at the start. Leading punctuation therefore emits nothing.
                char laststack = '.';
                // False between '<' and '>', so tag contents are not tokenized.
                bool readtobody = true;
                // True between an opening script or style tag and its closing tag, as seen in the
                // window.
                bool scriptcheck = false;
                // Length of the current run of body characters without a space, '.', '<' or '>'.
                // Characters past the 20th in a run are dropped.
                int walk = 0;
                // Position of the last address scan; scans are at least 200 characters apart.
                // Starting at -200 lets the first scan run from index 1 onward.
                int lastbrace = -200;

                // Rolling window of the last ten lowercased characters that were not a space,
                // quote, apostrophe or '+'. It starts as ten spaces.
                string checkagainstpattern = "".PadRight(10);

                l = new StringBuilder();
                // Where w, l and laststack stood just after the last '&'.
                int ampw = 0, ampl = 0;
                char ampstack = laststack;
                int i = 0;
                while (i < text.Length)
                {
                    switch (char.ToLower(text[i]))
                    {
                        case ' ':
                        case '"':
                        case '\'':
                        case '+':
                            // Outside sample runs, a separator after a window containing '.' or
                            // '@' may start a scan of the surrounding text, throttled to once per
                            // 200 characters.
                            if (!sample && ( checkagainstpattern.Contains(".") || checkagainstpattern.Contains(" dot ") ||
                                    checkagainstpattern.Contains("@") || checkagainstpattern.Contains(" at ")))
                            {
                                if (lastbrace + 200 < i)
                                {
                                    lastbrace = i;
                                    LookForSpecialTokensNear(text, i);
                                }
                            }
                            break;
                        default:
                            // Shifts the window left by one and adds the new lowercased character
                            // at the end.
                            checkagainstpattern = (checkagainstpattern + char.ToLower(text[i])).Substring(1);
                            // The script/style state flips on the tag names seen in the window.
                            // While it is set, entities are not cut and body characters are not
                            // counted.
                            if(!scriptcheck && (checkagainstpattern.EndsWith("<script") || checkagainstpattern.EndsWith("<style")))
                                scriptcheck = true;
                            if(scriptcheck && (checkagainstpattern.EndsWith("</script") || checkagainstpattern.EndsWith("</style")))
                                scriptcheck = false;
                            // An entity ending in ';' is cut back, in both builders and in laststack,
                            // to where they stood just after its '&', so only what its name added goes.
                            if(!scriptcheck && text[i]==';')
                            {
                                if(checkagainstpattern.Contains("&"))
                                {
                                    // Example: in 'a &amp; b', the '&' follows a word separator
                                    // and writes '.,', so w is 'a,.,' and ampw points past it.
                                    // 'amp' is then written as a new word, and the ';' removes it
                                    // and restores laststack to '.'.
                                    int chop = w.Length - ampw;
                                    if (chop > 0) w.Remove(ampw, chop);
                                    chop = l.Length - ampl;
                                    if (chop > 0) l.Remove(ampl, chop);
                                    laststack = ampstack;
                                }
                            }
                            break;
                    }

                    switch (char.ToLower(text[i]))
                    {
                        case '<':
                            // Block cutting runs only in LargestBody mode, and only if body text
                            // has been read since the last cut.
                            if (bodylength > 0 && LargestBody)
                            {
                                int w2 = 1;
                                string tag = "";
                                bool close = false;
                                // The tag name is read up to a space or '>' and lowercased. '/' is
                                // dropped from the name.
                                while ((i + w2) < text.Length && text[i + w2] != ' ' && text[i + w2] != '>')
                                {
                                    if (text[i + w2] != '/') tag = tag + char.ToLower(text[i + w2]); else close = true;
                                    w2++;
                                }
                                // Block tags are div, td, tr, table and any tag whose name starts
                                // with 'h'. The name is checked whether or not it carried a '/',
                                // so opening and closing tags both cut.
                                if (tag == "div" ||
                                    tag == "td" || tag == "tr" || tag == "table" || tag == "td" ||
                                    (tag.Length > 0 && tag[0] == 'h'))
                                {
                                    List<string> textatpos = null;
                                    // Keyed by negative length so the ascending SortedDictionary
                                    // yields the longest segments first: segments of 500 and 120
                                    // characters get keys -500 and -120. Segments of equal length
                                    // share one list.
                                    int pos = -bodylength;
                                    if (!TextsByLength.TryGetValue(pos, out textatpos))
                                    {
                                        textatpos = new List<string>();
                                        TextsByLength.Add(pos, textatpos);
                                    }
                                    textatpos.Add(l.ToString());
                                    // bodylength and l restart for the next segment. w is
                                    // untouched, so the full output still holds everything.
                                    bodylength = 0;
                                    l = new StringBuilder();
                                }
                            }

                            // A tag ends any open sentence. After a word it writes ',.,' and
                            // counts the word; after a separator it writes only '.,'.
                            if (laststack == 'w' || laststack == ',')
                            {
                                walk = 0;
                                if (laststack != ',')
                                {
                                    l.Append(",.,"); w.Append(",.,"); wordcount++;
                                }
                                else
                                {
                                    l.Append(".,"); w.Append(".,");
                                }
                                laststack = '.';
                            }
                            readtobody = false;
                            break;
                        case '>':
                            walk = 0;
                            // Inside script or style, '>' does not resume body reading, so their
                            // content stays out of the output.
                            if (!scriptcheck)
                            {
                                readtobody = true;
                            }
                            break;
                        case ' ':
                            walk = 0;
                            // A space ends a word once. Further spaces see laststack ',' and write
                            // nothing.
                            if (readtobody && laststack == 'w')
                            {
                                l.Append(",");
                                w.Append(",");
                                wordcount++;
                                laststack = ',';
                            }
                            break;
                        case '.':
                            walk = 0;
                            // A '.' in body text ends the open sentence the same way a tag does.
                            if (readtobody && (laststack == 'w' || laststack == ','))
                            {
                                if (laststack != ',') { l.Append(",.,"); w.Append(",.,"); wordcount++; }
                                else { l.Append(".,"); w.Append(".,"); }
                                laststack = '.';
                            }

                            // Outside sample runs, a '.' followed by a letter or digit, as in
                            // 'example.com', may start a scan under the same 200-character
                            // throttle.
                            if (!sample)
                            {
                                if (i < text.Length - 1)
                                {
                                    char ch = char.ToLower(text[i + 1]);
                                    if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9'))
                                    {
                                        if (lastbrace + 200 < i)
                                        {
                                            lastbrace = i;
                                            LookForSpecialTokensNear(text, i);
                                        }
                                    }
                                }
                            }
                            break;

                        default:
                            // Only characters in body text outside script and style are counted
                            // and tokenized.
                            if (readtobody && !scriptcheck)
                            {
                                walk++;
                                bodylength++;
                                // The skip moves straight to the next character and also bypasses
                                // the early-stop check and the '&' bookmark below. A 30-letter run
                                // keeps only its first 20 letters.
                                if (walk > 20) { i++; continue; }
                                char ch = char.ToLower(text[i]);
                                // Reads as (apostrophe or digit while a word is open) or letter,
                                // so digits and apostrophes extend a word but cannot start one.
                                // Any other character ends an open sentence. Example: 'Hi there.'
                                // gives 'hi,there,.,' with a word count of 2.
                                if ((ch == '\'' || (ch >= '0' && ch <= '9')) && laststack == 'w' || (ch >= 'a' && ch <= 'z'))
                                {
                                    l.Append(ch); w.Append(ch); laststack = 'w';
                                }
                                else if (readtobody && (laststack == 'w' || laststack == ','))
                                {
                                    if (laststack != ',') { l.Append(",.,"); w.Append(",.,"); wordcount++; }
                                    else { l.Append(".,"); w.Append(".,"); }
                                    laststack = '.';
                                }
                            }
                            break;
                    }

                    // Sample runs stop once the word count passes the limit, except in LargestBody
                    // mode, which reads the whole page so it can rank segments.
                    if (sample && wordcount > samplewordcount && !LargestBody) break;

                    // The bookmark is taken after the '&' has been processed, so the entity cut
                    // keeps whatever the '&' itself wrote.
                    if (text[i] == '&') { ampw = w.Length; ampl = l.Length; ampstack = laststack; }
                    i++;
                }

                // Without LargestBody the whole output is used. With it, segments are joined
                // longest first, and if that gives less than a third of the whole output, the
                // whole output is used instead: 2500 characters against 9000 falls back.
                if (!LargestBody)
                    Response = w.ToString();
                else
                {
                    Response = TextByLargeToSmall(samplewordcount);
                    if (Response.Length < w.Length / 3) Response = w.ToString();
                }

                // Every successful result ends with ',.', so 'Hi there.' becomes 'hi,there,.,,.'.
                Response = Response + ",.";

                return Response;
            }
            catch (Exception ex)
            {
                // Failures come back as a string starting 'err:tokenizing: ' and are also left in
                // Response, so callers must check for that prefix.
                Response = "err:tokenizing: " + ex.Message;
                return Response;
            }
        }//Tokenize

        /// <summary>
        /// Scans a slice of up to 255 characters that starts 30 before position i, first for
        /// addresses and then for URLs. What it finds lands in eMails and Urls through the
        /// callbacks; Tokenize does not use the returned rewritten slice.
        /// </summary>
        private string LookForSpecialTokensNear(string text, int i)
        {//mail and url
            int len;
            string s;
            // Clamping i to 30 keeps the slice start at 0 or later, and a text shorter than 30
            // characters is taken whole. Near the end the length is cut so the slice ends at the
            // last character: with length 100 and i 80, len is 50 and the slice covers 50..99.
            if (i < 30) i = 30;
            len = 255;
            if (i + len > text.Length) len = text.Length - i + 30;
            s = text.Substring(i - 30, len);
            // Addresses are replaced first, so the URL pass sees 'mail' instead of their domains.
            // Dots are trimmed after each pass.
            return Regex.Replace(Regex.Replace(s, patternmail, mval, RegexOptions.IgnoreCase).Trim('.'), patternurl, uval).Trim('.');
        }

        //LARGE BODY

        public bool LargestBody { get; set; }

        /// <summary>
        /// Joins the stored segments longest first, with all segments of one length added together.
        /// In sample runs it stops after the group that pushes the length past six characters per
        /// sampled word: with a limit of 1000, that is once it reaches 6006 characters.
        /// </summary>
        public string TextByLargeToSmall(int samplewordcount)
        {
            StringBuilder sb = new StringBuilder(5000);
            foreach (var kv in TextsByLength)
            {
                foreach (string s in kv.Value) sb.Append(s);
                if (Sample && sb.Length/6 > samplewordcount) break;
            }
            return sb.ToString();
        }


        /// <summary>
        /// Segment texts keyed by negative body-character count. They are filled only in
        /// LargestBody mode and never cleared by Tokenize.
        /// </summary>
        public SortedDictionary<int, List<string>> TextsByLength = new SortedDictionary<int, List<string>>();

        /// <summary>
        /// Returns the first text under the smallest key, which is a longest segment. First throws
        /// InvalidOperationException when nothing was stored.
        /// </summary>
        public string LargestBodyText
        {
            get
            {
                return TextsByLength.First().Value.First<string>();
            }
        }

        /// <summary>
        /// Result of the last Tokenize call, including the error string on failure.
        /// </summary>
        public string Response = "";

        public Tokenizer()
        {

        }
    }   
}
