/*
 * Holds the outcome of validating one form input against a set of rules, and renders that outcome
 * as JavaScript callbacks, HTML, plain text, XML, JSON or a trace. Rules are split into failed and
 * passed sorted maps, and their trigger evidence is kept in three dictionaries keyed by rule name:
 * dictionary word rows plus failed and passed regex matches. SummerizeResults turns the actions of
 * the relevant rules into reaction flags, and ActionRequired reduces those flags to a single
 * reaction that drives IsValid, the recommended-action text, the trust baseline and the final
 * script call. AdjustScors walks the same rules and their trigger counts to shift caller-owned
 * averages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Net;
using System.Web;
using System.Text.RegularExpressions;

namespace ZalvoVel.RulesHandling
{
    /// <summary>
    /// One instance per validated input; the rule maps and evidence dictionaries are filled by the
    /// caller before any rendering method is used.
    /// </summary>
    public class AnalysisResult
    {
        /// <summary>
        /// Keyed by an int that fixes output order; any rule here makes OverallPassed false.
        /// </summary>
        private SortedDictionary<int, IRule> _FailedRules = new SortedDictionary<int, IRule>();
        /// <summary>
        /// Rules that passed, in key order; their PassActions only count toward RequiredActions
        /// when no rule failed.
        /// </summary>
        private SortedDictionary<int, IRule> _PassedRules = new SortedDictionary<int, IRule>();
        public TargetControl ValidatedControl = null;
        /// <summary>
        /// The four reaction flags below start false and are only ever set to true by
        /// SummerizeResults or by the public setters; ActionRequired reads them in a fixed priority
        /// order.
        /// </summary>
        private bool _IsSpam = false;
        private bool _BlockAndDisplayMandatoryPrompt = false;
        private bool _DisplayNotification = false;
        private bool _DisplayNotificationAndHide = false;
        /// <summary>
        /// Stays MinValue unless the five-argument constructor supplies a value.
        /// </summary>
        public DateTime PageInitTime = DateTime.MinValue;
        /// <summary>
        /// The initializer captures construction time, but the public constructor immediately
        /// overwrites it with the value passed in.
        /// </summary>
        public DateTime PageValidationTime = DateTime.Now;
        /// <summary>
        /// Expected to hold rows with "type" and "value" columns, read by QualityScore and
        /// MinQualityScore.
        /// </summary>
        private DataTable _GrammarAnalysis = null;
        public int CommercialIntent = 0;
        public string CommercialIntentTrace = "";
        /// <summary>
        /// When non-empty this text overrides every other outcome in AppandFinalAction: the client
        /// receives a cleared response, this text as a blockAndNotify message and a blocking call.
        /// </summary>
        public string OverridenFailedBlockingRuleDescription="";    
        /// <summary>
        /// Regex evidence keyed by rule name; the rendering methods iterate each stored match's
        /// captures, while AdjustScors follows the NextMatch chain instead.
        /// </summary>
        public Dictionary<string, Match> RulesFailedMatches = new Dictionary<string, Match>();
        public Dictionary<string, Match> RulesPassedMatches = new Dictionary<string, Match>();
        /// <summary>
        /// Dictionary words that triggered a rule, keyed by rule name; each row is read through its
        /// "Word" and "WordTypeName" columns.
        /// </summary>
        public Dictionary<string, IEnumerable<DataRow>> RulesDictionaryTexts = new Dictionary<string, IEnumerable<DataRow>>();
        public DataTable GrammarAnalysis
        {
            get { return _GrammarAnalysis; }
            set { _GrammarAnalysis = value; }
        }
        
        /// <summary>
        /// Builds a short label from the failed rules, e.g. "Foul: bad...". Each RuleLogic rule
        /// contributes "Name: " to the prefix, while a single shared text value and count are
        /// accumulated across all rules and appended once at the end.
        /// </summary>
        public string FailedRulesDescription
        {
            get{ 
                string text="";
                // Counts distinct trigger words and captures across all failed RuleLogic rules; it
                // decides between showing a word, a rule name, or a word followed by "...".
                int foundCount = 0;
                // Despite its name this ends up holding the name of the last non-RuleLogic failed
                // rule visited.
                string first = "";
                StringBuilder sb = new StringBuilder();
                foreach (IRule rule in FailedRules.Values) {
                    if (rule is RuleLogic)
                    {
                        // Case-insensitive dedupe per rule: "Bad" and "bad" count once, because
                        // both the check and the stored value use the lowercase form.
                        List<string> visited = new List<string>();
                        sb.Append(rule.Name+ ": ");
                        if (RulesDictionaryTexts.ContainsKey(rule.Name))
                        {
                            foreach (DataRow row in RulesDictionaryTexts[rule.Name])
                            {
                                if (visited.Contains(row["Word"].ToString().ToLower())) continue;
                                visited.Add(row["Word"].ToString().ToLower());

                                // The reserved wildcard row still enters the visited list but is
                                // neither shown nor counted.
                                if (row["Word"].ToString() != "_AC_RESERVED_WILDCARD_KEY")
                                {
                                    // Normally the first word wins; when the rule sets either
                                    // foul-language limit above -1, each later word overwrites it,
                                    // so the last distinct word is shown. Example: rows
                                    // "bad","ugly" with MaxFoulLanguageWords = 2 give "ugly".
                                    if (text == "" || ((RuleLogic)rule).MaxFoulLanguageWordsPercent > -1 || ((RuleLogic)rule).MaxFoulLanguageWords > -1)
                                        text = row["Word"].ToString();
                                    foundCount++;
                                }
                            }
                        }

                        if (RulesFailedMatches.ContainsKey(rule.Name))
                        {
                            // Captures already seen as dictionary words for the same rule are
                            // skipped, so a word found both ways counts once.
                            foreach (Match m in RulesFailedMatches[rule.Name].Captures)
                            {
                                if (visited.Contains(m.Value.ToLower())) continue;
                                visited.Add(m.Value.ToLower());
                                // Regex captures only fill the text when no word was chosen yet;
                                // they never overwrite it.
                                if (text == "") text = m.Value;
                                foundCount++;
                            }
                        }
                    }
                    else
                    {
                        first = rule.Name;
                    }
                }
                // With no counted evidence the label falls back to a non-logic rule name, or stays
                // empty if there was none.
                if (foundCount == 0) text = first;
                // Example: one logic rule "Foul" with rows "bad","Bad","ugly" and no limits gives
                // foundCount 2, text "bad", and the result "Foul: bad...".
                if (foundCount >1) text+="...";
                sb.Append (text);
                return sb.ToString();
            }
        }        
        /// <summary>
        /// Maps the current reaction to its fixed baseline, e.g. DisplayNotification gives 60.
        /// </summary>
        public int GetBaseTrustScore
        {
            get
            {
                return AnalysisResult.BaseTrustScore(this.ActionRequired);
            }
        }

        /// <summary>
        /// Returns -1 when no grammar table is attached or the value does not parse as an int. Once
        /// a table is attached, it must contain a GrammarScore row, since indexing an empty Select
        /// result throws.
        /// </summary>
        public int QualityScore { get {
            int scoreInt=-1;                       
            if(GrammarAnalysis!=null)
                    int.TryParse(GrammarAnalysis.Select("type='GrammarScore'")[0]["value"].ToString(),out scoreInt);
            return scoreInt;
            }
        }
        /// <summary>
        /// Same lookup as QualityScore, but a missing table or an unparsable value yields 0 rather
        /// than -1.
        /// </summary>
        public int MinQualityScore
        {
            get
            {
                int scoreInt = 0;
                if(GrammarAnalysis!=null)                    
                    int.TryParse(GrammarAnalysis.Select("type='MinGrammarQualityScore'")[0]["value"].ToString(), out scoreInt);
                return scoreInt;
            }
        }

        public SortedDictionary<int, IRule> PassedRules
        {
            get { return _PassedRules; }
            set { _PassedRules = value; }
        }

        public SortedDictionary<int, IRule> FailedRules
        {
            get { return _FailedRules; }
            set { _FailedRules = value; }
        }
        /// <summary>
        /// Keys are insertion indexes (0, 1, 2 …), so iteration follows rule key order and then
        /// each rule's action order. When everything passed, the passed rules' PassActions are
        /// returned; otherwise only the failed rules' FailActions, and passed-rule actions are
        /// ignored.
        /// </summary>
        internal SortedDictionary<int, RuleAction> RequiredActions
        {
            get
            {
                SortedDictionary<int, RuleAction> ret = new SortedDictionary<int, RuleAction>();
                if (this.OverallPassed)
                {
                    foreach (IRule rule in this.PassedRules.Values)
                        foreach (RuleAction ra in rule.PassActions)
                        {
                            // Using the current count as key keeps keys unique, so Add cannot
                            // collide.
                            ret.Add(ret.Count, ra);
                        }   
                }
                else
                {
                    foreach (IRule rule in this.FailedRules.Values)
                        foreach (RuleAction ra in rule.FailActions)
                        {
                            ret.Add(ret.Count, ra);
                        }   
                }
                return ret;
            }
        }
        /// <summary>
        /// Use in order to determine if this submission can be accepted or not.
        /// </summary>
        public bool OverallPassed
        {
            // Purely structural: any entry in the failed map, whatever its actions, means not
            // passed.
            get { return _FailedRules.Count == 0; }
        }        
        /// <summary>
        /// If true, displays a sliding notification and hides (erases) the given input.
        /// </summary>
        public bool DisplayNotificationAndHide
        {
            get { return _DisplayNotificationAndHide; }
            set { _DisplayNotificationAndHide = value; }
        }

        /// <summary>
        /// If true, displays a notification that ContactUs will "disapprove" the given input
        /// </summary>
        public bool DisplayNotification
        {
            get { return _DisplayNotification; }
            set { _DisplayNotification = value; }
        }

        /// <summary>
        /// Blocks input validation and displays a notification that ContactUs can't validate the given input
        /// </summary>
        public bool BlockAndDisplayMandatoryPrompt
        {
            get { return _BlockAndDisplayMandatoryPrompt; }
            set { _BlockAndDisplayMandatoryPrompt = value; }
        }

        /// <summary>
        /// Blocks input validation and reports this form as spam. Another implication of reporting as spam is that a spam-specific notification message is displayed.
        /// </summary>
        public bool IsSpam
        {
            get { return _IsSpam; }
            set { _IsSpam = value; }
        }

        /// <summary>
        /// Set once by the constructor; RevisedText stays null until a rule rewrites the text or a
        /// report method copies OriginalText into it.
        /// </summary>
        public string OriginalText {get;set;}
        public string RevisedText {get;set;}
        /// <summary>
        /// These scores are plain storage; nothing in this class reads them.
        /// </summary>
        public double TrustScore { get; set; }
        public int SpamScore { get; set; }
        public double ExternalLinksTrustScore { get; set; }
        

        /// <summary>
        /// Defaults to "none" so the reports still print a value when no name was given.
        /// </summary>
        private string _InputName = "none";

        public string InputName
        {
            get { return _InputName; }
            set { _InputName = value; }
        }
        private string _InputType = "none";

        public string InputType
        {
            get { return _InputType; }
            set { _InputType = value; }
        }
        /// <summary>
        /// Reduces the flags to one reaction by priority: spam, then mandatory block, then
        /// notification, then notify-and-hide, else do nothing. With both IsSpam and
        /// DisplayNotification set, BlockSpam is returned. The flags are only filled from rule
        /// actions after SummerizeResults runs.
        /// </summary>
        public enums.AnalysisReaction ActionRequired
        {
            get
            {
                if (IsSpam)
                    return enums.AnalysisReaction.BlockSpam;
                else if (BlockAndDisplayMandatoryPrompt)
                    return enums.AnalysisReaction.BlockAndDisplayMandatoryPrompt;
                else if (DisplayNotification)
                    return enums.AnalysisReaction.DisplayNotification;
                else if (DisplayNotificationAndHide)
                    return enums.AnalysisReaction.ChangeNotificationAndHide;
                else return enums.AnalysisReaction.DoNothing;
            }
        }
        /// <summary>
        /// Chains to the private constructor for OriginalText, then stores the page timing and the
        /// input identity.
        /// </summary>
        public AnalysisResult(string originalText, string type, string name, DateTime pageinit, DateTime pagevalidationtime)
            : this(originalText)
        {
            PageInitTime = pageinit;
            PageValidationTime = pagevalidationtime;
            InputType = type;
            InputName = name;
        }
        /// <summary>
        /// Private so every instance also receives timing and input identity through the public
        /// constructor.
        /// </summary>
        private AnalysisResult(string originalText)
        {
            OriginalText = originalText;
        }
        /// <summary>
        /// Translate the current AnalysisResult to callback calls in a JS module, for internal purposes
        /// </summary>
        /// <returns></returns>
        public string ToJavascript(string objectHandle)
        {
            // Equivalent to passing an empty worstState, so the computed reaction is used as is.
            return this.ToJavascript(objectHandle, "");
        }
        /// <summary>
        /// Translate the current AnalysisResult to callback calls in a JS module, for internal purposes
        /// Accepts a worstState param that overrides the current state (e.g. User disabled spam blocking, so 3rd-party application needs to thread SPAM as blocked (block_cb_js_name))
        /// </summary>
        /// <returns></returns>
        public string ToJavascript(string objectHandle, string worstState)
        {
            // Emits one append-response call per required action, then a text-revised call only
            // when RevisedText exists and differs, and finally the single final-action call.
            StringBuilder sb = new StringBuilder();
            foreach (RuleAction ra in this.RequiredActions.Values)
            {
                // Notification text goes through the one-line script helper before being placed
                // inside single quotes.
                string Notification = StatUtil.SafeForOneLineScript(ra.Notification);
                sb.Append(objectHandle + "ObdeRenAppandResponse('" + ra.ActionType + "','" + Notification + "');\n");
            }
            if (this.RevisedText != null && this.OriginalText != this.RevisedText)
            {
                sb.Append(objectHandle + "ObdeRenTextRevised('" + StatUtil.SafeForOneLineScript(this.RevisedText) + "');\n");
            }
            AppandFinalAction(objectHandle, worstState, ref sb);
            return sb.ToString();
        }
        /// <summary>
        /// Must run after the rule maps are filled and before ActionRequired, IsValid or the
        /// final-action output are relied on. Flags are only raised, never cleared, so calling it
        /// again after rules change can add reactions but cannot remove them.
        /// </summary>
        public void SummerizeResults()
        {
            // RequiredActions already picks pass or fail actions by OverallPassed, so only that
            // side's reactions can raise flags.
            foreach( RuleAction ra in this.RequiredActions.Values){
                switch(ra.Reaction){
                    case enums.AnalysisReaction.BlockSpam:
                        this.IsSpam=true;                        
                        break;
                    case enums.AnalysisReaction.BlockAndDisplayMandatoryPrompt:
                        this.BlockAndDisplayMandatoryPrompt=true;
                        break;

                    case enums.AnalysisReaction.DisplayNotification:
                        this.DisplayNotification=true;
                        break;
                    case enums.AnalysisReaction.ChangeNotificationAndHide:
                        this.DisplayNotificationAndHide=true;
                        break; 
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Reports every rule individually rather than per action: passed rules and failed
        /// RuleLogic rules get a second argument of 2, other failed rules get none. Unlike
        /// ToJavascript, a text-revised call is always emitted, with an empty string when nothing
        /// changed.
        /// </summary>
        public Object LogicToJavascript(string objectHandle, string worstState)
        {
            StringBuilder sb = new StringBuilder();
            foreach (IRule rule in this.PassedRules.Values)
            {
                sb.AppendLine(objectHandle + "ObdeRenPassedRule('" + rule.Name + "',2);");
            }
            foreach (IRule rule in this.FailedRules.Values)
            {
                if (rule is RuleLogic )
                    sb.AppendLine(objectHandle + "ObdeRenFailedRule('" + rule.Name + "',2);");
                else
                    sb.AppendLine(objectHandle + "ObdeRenFailedRule('" + rule.Name + "');");
            }
            if (this.RevisedText != null && this.OriginalText != this.RevisedText)
                sb.AppendLine(objectHandle + "ObdeRenTextRevised('" + StatUtil.SafeForOneLineScript(this.RevisedText) + "');");
            else sb.AppendLine(objectHandle + "ObdeRenTextRevised('');");
            AppandFinalAction(objectHandle, worstState, ref sb);
            return sb.ToString();
        }
        /// <summary>
        /// Appends exactly one closing call for the client script, chosen from the computed
        /// reaction, optionally raised by worstState.
        /// </summary>
        public void AppandFinalAction(string objectHandle, string worstState, ref StringBuilder sb)
        {
            // The override path returns early, so worstState and the computed reaction are ignored
            // whenever a blocking description was set.
            if (!string.IsNullOrEmpty(OverridenFailedBlockingRuleDescription))
            {
                sb.Append(objectHandle + "ObdeRenClearResponse();\n");
                sb.Append(objectHandle + "ObdeRenAppandResponse('blockAndNotify', '" + StatUtil.SafeForOneLineScript(OverridenFailedBlockingRuleDescription) + "');\n");
                sb.Append(objectHandle + "ObdeRenBlockAndDisplayMandatoryPrompt(2);\n");
                return;
            }
            enums.AnalysisReaction action = this.ActionRequired;
            // worstState must be an integer string when non-empty; int.Parse throws
            // FormatException otherwise. It replaces the computed reaction only when its integer
            // value is larger, so it can escalate but never lower the outcome.
            if (!string.IsNullOrEmpty(worstState))
            {
                if (int.Parse(worstState) > (int)action)
                {
                    action = (enums.AnalysisReaction)int.Parse(worstState);
                }
            }
            // The flag passed to the client is "2" as soon as any failed rule is a RuleLogic,
            // otherwise "1".
            string is_logic="1";
            foreach(IRule rule in FailedRules.Values){
                if (rule is RuleLogic ){
                    is_logic="2";
                    break;
                }
            }
            // Each reaction maps to its own callback; an integer from worstState that matches no
            // defined member falls to default and emits nothing.
            switch (action)
            {
                case enums.AnalysisReaction.DoNothing:
                    sb.Append(objectHandle + "ObdeRenDoNothing(" + is_logic + ");\n");
                    break;
                case enums.AnalysisReaction.ChangeNotificationAndHide:
                    sb.Append(objectHandle + "ObdeRenChangeNotificationAndHide(" + is_logic + ");\n");
                    break;
                case enums.AnalysisReaction.DisplayNotification:
                    sb.Append(objectHandle + "ObdeRenDisplayNotification(" + is_logic + ");\n");
                    break;
                case enums.AnalysisReaction.BlockAndDisplayMandatoryPrompt:
                    sb.Append(objectHandle + "ObdeRenBlockAndDisplayMandatoryPrompt(" + is_logic + ");\n");
                    break;
                case enums.AnalysisReaction.BlockSpam:
                    sb.Append(objectHandle + "ObdeRenBlockSpam(" + is_logic + ");\n");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Uses the same escalation rule as AppandFinalAction but without the override-description
        /// check, and returns the human-readable label.
        /// </summary>
        public string TextFinalAction(string worstState)
        {
            enums.AnalysisReaction action = this.ActionRequired;
            if (!string.IsNullOrEmpty(worstState))
            {
                if (int.Parse(worstState) > (int)action)
                {
                    action = (enums.AnalysisReaction)int.Parse(worstState);
                }
            }
            return TextReaction(action);
        }
        /// <summary>
        /// Any value outside the five handled reactions is labelled "Accept submission".
        /// </summary>
        public static string TextReaction(enums.AnalysisReaction reaction)
        {
            switch (reaction)
            {
                case enums.AnalysisReaction.DoNothing:
                    return "Accept submission";                    
                case enums.AnalysisReaction.ChangeNotificationAndHide:
                    return "Accept submission, Notify user";                    
                case enums.AnalysisReaction.DisplayNotification:
                    return "Accept submission, Notify user, Recommend moderation";                    
                case enums.AnalysisReaction.BlockAndDisplayMandatoryPrompt:
                    return "Block submission, Notify user";                    
                case enums.AnalysisReaction.BlockSpam:
                    return "Block submission, Handle as spam";
                default:
                    return "Accept submission";
            }
        }
        /// <summary>
        /// Fixed ladder from 100 for DoNothing down to 10 for BlockSpam; unknown values get 100.
        /// </summary>
        public static int BaseTrustScore(enums.AnalysisReaction reaction)
        {
            switch (reaction)
            {
                case enums.AnalysisReaction.DoNothing:
                    return 100;                    
                case enums.AnalysisReaction.ChangeNotificationAndHide:
                    return 90;                    
                case enums.AnalysisReaction.DisplayNotification:
                    return 60;                    
                case enums.AnalysisReaction.BlockAndDisplayMandatoryPrompt:
                    return 40;                    
                case enums.AnalysisReaction.BlockSpam:
                    return 10;
                default:
                    return 100;
            }
        }
        /// <summary>
        /// Only the two blocking reactions make the input invalid; notification reactions still
        /// count as valid.
        /// </summary>
        public bool IsValid
        {
            get
            {
                bool valid = true;
                if (this.ActionRequired == enums.AnalysisReaction.BlockAndDisplayMandatoryPrompt ||
                    this.ActionRequired == enums.AnalysisReaction.BlockSpam
                    )
                    valid = false;
                return valid;
            }
        }
        /// <summary>
        /// Renders a two-level HTML table: input identity, validity, recommended action and both
        /// texts, then a nested table of failed rules followed by passed rules with their actions
        /// and triggers.
        /// </summary>
        public string ToHTML()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<table class='api'>");
            sb.Append("<tr><th class='caption' >Input Name</th><th>" + WebUtility.HtmlEncode(InputName) + "</th></tr>");
            sb.Append("<tr><td class='caption' >Input Type</td><td>" + WebUtility.HtmlEncode(InputType) + "</td></tr>");
            if (this.IsValid)
                sb.Append("<tr><td class='caption'  class='caption'>Validation Result</td><td>Valid</td></tr>");
            else
                sb.Append("<tr><td class='caption' >Validation Result</td><td>Invalid</td></tr>");
            // An empty worstState means the label reflects only the computed reaction.
            sb.Append("<tr><td class='caption' >Recommended Action</td><td>" + this.TextFinalAction("") + "</td></tr>");            
            sb.Append("<tr><td class='caption' >Original Text</td><td><p class='longtext' style='width:700px;'>" + StatUtil.SafeForXmlValue(this.OriginalText) + "</p></td></tr>");
            // Side effect: a null RevisedText is replaced with OriginalText on the instance
            // itself, so later checks comparing the two will see no revision.
            if (this.RevisedText == null)    this.RevisedText = this.OriginalText;            
            sb.Append("<tr><td class='caption' >Revised Text</td><td><p class='longtext' style='width:700px;'>" + StatUtil.SafeForXmlValue(this.RevisedText) + "</p></td></tr>");
            sb.Append("<tr><td colspan=2 style='padding-left:30px;'><br>");
            sb.Append("<table class='api'>");
            sb.Append("<tr><th class='caption' >Failed Rules</th><th colspan='3'>("+ FailedRules.Count +")</th></tr>");
            foreach (IRule r in FailedRules.Values)
            {
                sb.Append("<tr><td class='caption' >Failed Rule</td><td>" + r.Name + "</td></tr>");
                foreach (RuleAction ra in r.FailActions)
                {
                    string Notification = StatUtil.SafeForXmlValue(ra.Notification);
                    // The action type is shown humanised, e.g. "blockAndNotify" becomes "Block and
                    // notify".
                    sb.Append("<tr><td class='caption' >&nbsp;&nbsp;&nbsp;Action Type</td><td>" + Notification + "</td><td nowrap>" + from_camel_case(ra.ActionType) + "</td></tr>");
                }
                if (RulesDictionaryTexts.ContainsKey(r.Name))
                {
                    // Failed-rule dictionary words are deduplicated case-insensitively and the
                    // reserved wildcard row is left out of the output.
                    List<string> visited = new List<string>();
                    foreach (DataRow row in RulesDictionaryTexts[r.Name])
                    {
                        if (visited.Contains(row["Word"].ToString().ToLower())) continue;
                        visited.Add(row["Word"].ToString().ToLower());
                        if (row["Word"].ToString() != "_AC_RESERVED_WILDCARD_KEY")
                        {
                            sb.Append("<tr><td class='caption' >&nbsp;&nbsp;&nbsp;Trigger Text</td><td class='longtext'><p class='longtext'>" + WebUtility.HtmlEncode(row["Word"].ToString()) + "</p></td><td>" + WebUtility.HtmlEncode(from_camel_case(row["WordTypeName"].ToString())) + "</td></tr>");
                        }
                    }
                }
                if (RulesFailedMatches.ContainsKey(r.Name))
                {
                    // A fresh visited list per source means a word present both as a dictionary
                    // row and as a regex capture is listed twice.
                    List<string> visited = new List<string>();
                    foreach (Match m in RulesFailedMatches[r.Name].Captures)
                    {
                        if (visited.Contains(m.Value.ToLower())) continue;
                        visited.Add(m.Value.ToLower());
                        sb.Append("<tr><td class='caption' >&nbsp;&nbsp;&nbsp;Trigger Text</td><td class='longtext' colspan='3'><p class='longtext'>" + WebUtility.HtmlEncode(m.Value) + "</p></td></tr>");
                    }
                }
            }
            sb.Append("</table><br/>");
            sb.Append("<table class='api'>");
            sb.Append("<tr><th class='caption' >Passed Rules</th><th colspan='3'>(" + PassedRules.Count + ")</th></tr>");
            foreach (IRule r in PassedRules.Values)
            {
                sb.Append("<tr><td class='caption' >Passed Rule</td><td>" + r.Name + "</td></tr>");
                foreach (RuleAction ra in r.PassActions)
                {
                    // Passed-rule notifications here go through the one-line script helper rather
                    // than the XML helper used for failed rules.
                    string Notification = StatUtil.SafeForOneLineScript(ra.Notification);
                    sb.Append("<tr><td class='caption' >&nbsp;&nbsp;&nbsp;Action Type</td><td>" + Notification + "</td><td nowrap>" + from_camel_case(ra.ActionType) + "</td></tr>");
                }
                if (RulesDictionaryTexts.ContainsKey(r.Name))
                {
                    // For passed rules the dedupe compares exact text, so "Bad" and "bad" are both
                    // listed, and the wildcard row is not filtered.
                    List<string> visited = new List<string>();
                    foreach (DataRow row in RulesDictionaryTexts[r.Name])
                    {
                        if (visited.Contains(row["Word"].ToString())) continue;
                        visited.Add(row["Word"].ToString());
                        sb.Append("<tr><td class='caption' >&nbsp;&nbsp;&nbsp;Trigger Text</td><td class='longtext'><p class='longtext'>" + WebUtility.HtmlEncode(row["Word"].ToString()) + "</p></td><td >" + WebUtility.HtmlEncode(from_camel_case(row["WordTypeName"].ToString())) + "</td></tr>");
                    }
                }
                if (RulesPassedMatches.ContainsKey(r.Name))
                {
                    List<string> visited = new List<string>();
                    foreach (Match m in RulesPassedMatches[r.Name].Captures)
                    {
                        if (visited.Contains(m.Value)) continue;
                        visited.Add(m.Value);
                        sb.Append("<tr><td class='caption' >&nbsp;&nbsp;&nbsp;Trigger Text</td><td class='longtext' colspan='2'><p class='longtext'>" + WebUtility.HtmlEncode(m.Value) + "</p></td></tr>");
                    }
                }
            }
            sb.Append("</table></td></tr></table><br/>");
            return sb.ToString();
        }
        /// <summary>
        /// Humanises a camel-case identifier by inserting a space before each character whose
        /// uppercase form equals itself, lowering everything, then capitalising the first letter.
        /// Trace "adjustScore": "adjust" plus " s" plus "core" gives "adjust score", then "Adjust
        /// score".
        /// </summary>
        private string from_camel_case(string input)
        {
            // Null or empty input is returned unchanged, so the Substring calls below never see an
            // empty string from this path.
            if (string.IsNullOrEmpty(input))
                return input;
            string ret = "";
            bool last_was_cap = false;
            foreach (char c in input)
            {
                // The last_was_cap guard stops a space before a character that follows a spaced
                // one, so runs alternate: "ABC" becomes " ab c", trimmed and capitalised to "Ab
                // c". Digits and punctuation also satisfy the uppercase test.
                if (!last_was_cap && c.ToString().ToUpper() == c.ToString())
                {
                    last_was_cap = true;
                    ret = ret + " " + c.ToString().ToLower();
                    continue;
                }
                last_was_cap = false;
                ret += c.ToString().ToLower();
            }
            // Trimming removes the leading space produced when the first character already counts
            // as uppercase.
            ret = ret.Trim();
            ret = ret.Substring(0, 1).ToUpper() + ret.Substring(1);
            return ret;
        }
        /// <summary>
        /// Tab-indented plain-text version of the HTML report; unlike ToHTML it lists every
        /// dictionary row and capture without deduplication, including the wildcard row.
        /// </summary>
        public string ToText()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Input Name\t" + InputName + "\n\n");
            sb.Append("Input Type\t" + InputType + "\n\n");
            if (this.IsValid)
                sb.Append("\tValidation Result\tValid\n\n");
            else
                sb.Append("\tValidation Result\tInvalid\n\n");
            sb.Append("\tRecommended Action\t" + this.TextFinalAction("") + "\n\n");
            sb.Append("\tOriginal Text\t" + StatUtil.SafeForOneLineScript(this.OriginalText) + "\n\n");
            // Same in-place fill of RevisedText as in ToHTML.
            if (this.RevisedText == null)    this.RevisedText = this.OriginalText;
            sb.Append("\n\tRevised Text\t" + StatUtil.SafeForOneLineScript(this.RevisedText) + "\n\n");
            sb.Append("\tFailed Rules\t(" + FailedRules.Count + ")\n");
            foreach (IRule r in FailedRules.Values)
            {
                sb.Append("\n\t\tFailed Rule:\t" + r.Name + "\n");
                foreach (RuleAction ra in r.FailActions)
                {
                    string Notification = StatUtil.SafeForOneLineScript(ra.Notification);
                    sb.Append("\t\t\tAction Type:" + ra.ActionType + "\tNotification:" + Notification + "\n");
                }
                if (RulesDictionaryTexts.ContainsKey(r.Name))
                {
                    foreach (DataRow row in RulesDictionaryTexts[r.Name])
                    {
                        sb.Append("\t\t\tTrigger Text:" + row["Word"].ToString() + " (" + row["WordTypeName"] + ")\n");
                    }
                }
                if (RulesFailedMatches.ContainsKey(r.Name))
                {
                    foreach (Match m in RulesFailedMatches[r.Name].Captures)
                    {
                        sb.Append("\t\t\tTrigger Text:" + m.Value + "\n");
                    }
                }
            }
            sb.Append("\n\tPassed Rules\t(" + PassedRules.Count + ")\n");
            foreach (IRule r in PassedRules.Values)
            {
                sb.Append("\n\t\tPassed Rule:\t" + r.Name + "\n");
                foreach (RuleAction ra in r.PassActions)
                {
                    string Notification = StatUtil.SafeForOneLineScript(ra.Notification);
                    sb.Append("\t\t\tAction Type\t" + ra.ActionType + "\tNotification:" + Notification + "\n");
                }
                if (RulesDictionaryTexts.ContainsKey(r.Name))
                {
                    foreach (DataRow row in RulesDictionaryTexts[r.Name])
                    {
                        sb.Append("\t\t\tTrigger Text:" + row["Word"].ToString() + "(" + row["WordTypeName"] + ")\n");
                    }
                }
                if (RulesPassedMatches.ContainsKey(r.Name))
                {
                    foreach (Match m in RulesPassedMatches[r.Name].Captures)
                    {
                        sb.Append("\t\t\tTrigger Text\t" + m.Value + "\n");
                    }
                }
            }
            sb.Append("\n");
            return sb.ToString();
        }
        /// <summary>
        /// Builds XML by string concatenation; rule names, input name, input type and word type
        /// names are inserted as they are, while texts and trigger values go through escaping.
        /// </summary>
        public string ToXML() {
            StringBuilder sb = new StringBuilder();
            sb.Append("<Input>");
            sb.Append("<InputName>"+InputName+"</InputName>");
            sb.Append("<InputType>"+InputType+"</InputType>");
            if (this.IsValid)
                sb.Append("<ValidationResult>Valid</ValidationResult>");
            else
                sb.Append("<ValidationResult>Invalid</ValidationResult>");
            sb.Append("<RecommendedAction>" + this.TextFinalAction("") + "</RecommendedAction>");
            // OriginalText must not be null here, because Replace is called on it directly.
            // Ampersands are replaced before the angle brackets, so the entities produced for <
            // and > are not escaped again; newlines, carriage returns and quotes become backslash
            // sequences.
            sb.Append("<OriginalText>" + this.OriginalText.Replace("\r","\\r").Replace("&", "&amp;").Replace(">", "&gt;").Replace("<", "&lt;").Replace("\n","\\n").Replace("'", "\\'").Replace("\"", "\\\"") + "</OriginalText>");
            // Filling RevisedText first guarantees the next line has a string to escape whenever
            // OriginalText is set.
            if (this.RevisedText == null)    this.RevisedText = this.OriginalText;
            sb.Append("<RevisedText>" + this.RevisedText.Replace("\r", "\\r").Replace("&", "&amp;").Replace(">", "&gt;").Replace("<", "&lt;").Replace("\n", "\\n").Replace("'", "\\'").Replace("\"", "\\\"") + "</RevisedText>");
            sb.Append("<FailedRules>");
            foreach (IRule r in FailedRules.Values)
            {
                sb.Append("<Rule><RuleName>" + r.Name + "</RuleName><RuleActions>");
                foreach (RuleAction ra in r.FailActions)
                {
                    // Failed-rule notifications use the combined XML and one-line script helper.
                    string Notification = StatUtil.SafeForXmlValueAndOneLineScript(ra.Notification);
                    sb.Append("<RuleAction><ActionType>" + ra.ActionType + "</ActionType><Notification>" + Notification + "</Notification></RuleAction>");
                }
                sb.Append("</RuleActions>");
                sb.Append("<Triggers>");
                if (RulesDictionaryTexts.ContainsKey(r.Name))
                {
                    foreach (DataRow row in RulesDictionaryTexts[r.Name])
                    {
                        sb.Append("<Trigger><TriggerText>" + StatUtil.SafeForXmlValueAndOneLineScript(row["Word"].ToString()) + "</TriggerText><TriggerType>" + row["WordTypeName"] + "</TriggerType></Trigger>");
                    }
                }
                if (RulesFailedMatches.ContainsKey(r.Name))
                {
                    foreach (Match m in RulesFailedMatches[r.Name].Captures)
                    {
                        // Regex evidence is tagged with the fixed trigger type "RegEx", so
                        // consumers can tell it apart from dictionary words, which carry their
                        // WordTypeName.
                        sb.Append("<Trigger><TriggerText>" + StatUtil.SafeForXmlValueAndOneLineScript(m.Value) + "</TriggerText><TriggerType>RegEx</TriggerType></Trigger>");
                    }
                }
                sb.Append("</Triggers>");
                sb.Append("</Rule>");
            }
            sb.Append("</FailedRules>");
            sb.Append("<PassedRules>");
            foreach (IRule r in PassedRules.Values)
            {
                sb.Append("<Rule><RuleName>" + r.Name + "</RuleName><RuleActions>");
                foreach (RuleAction ra in r.PassActions)
                {
                    // Passed-rule notifications are escaped in two steps, first for one-line
                    // script and then for XML.
                    string Notification = StatUtil.SafeForOneLineScript(ra.Notification);
                    sb.Append("<RuleAction><ActionType>" + ra.ActionType + "</ActionType><Notification>" + StatUtil.SafeForXmlValue(Notification) + "</Notification></RuleAction>");
                }
                sb.Append("</RuleActions>");
                sb.Append("<Triggers>");
                if (RulesDictionaryTexts.ContainsKey(r.Name))
                {
                    foreach (DataRow row in RulesDictionaryTexts[r.Name])
                    {
                        sb.Append("<Trigger><TriggerText>" + StatUtil.SafeForXmlValueAndOneLineScript(row["Word"].ToString()) + "</TriggerText><TriggerType>" + row["WordTypeName"] + "</TriggerType></Trigger>");
                    }
                }
                if (RulesPassedMatches.ContainsKey(r.Name))
                {
                    foreach (Match m in RulesPassedMatches[r.Name].Captures)
                    {
                        sb.Append("<Trigger><TriggerText>" + StatUtil.SafeForXmlValueAndOneLineScript(m.Value) + "</TriggerText><TriggerType>RegEx</TriggerType></Trigger>");
                    }
                }
                sb.Append("</Triggers>");
                sb.Append("</Rule>");
            }
            sb.Append("</PassedRules>");
            sb.Append("</Input>");
            return sb.ToString();
        }
        /// <summary>
        /// Builds JSON by hand with the same shape as ToXML: identity, validity, action, texts,
        /// then FailedRules and PassedRules arrays whose entries hold RuleActions and Triggers
        /// arrays.
        /// </summary>
        public string ToJason() {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"InputName\":\"" + InputName + "\",");
            sb.Append("\"InputType\":\"" + InputType + "\",");
            if (this.IsValid)
                sb.Append("\"ValidationResult\":\"Valid\",");
            else
                sb.Append("\"ValidationResult\":\"Invalid\",");
            sb.Append("\"RecommendedAction\":\"" + this.TextFinalAction("") + "\",");
            // After the one-line script helper runs, any double quote still present is replaced
            // with a literal "&quts;" token rather than a JSON escape.
            sb.Append("\"OriginalText\":\"" + StatUtil.SafeForOneLineScript(this.OriginalText).Replace("\"", "&quts;") + "\",");
            if (this.RevisedText == null)    this.RevisedText = this.OriginalText;
            sb.Append("\"RevisedText\":\"" + StatUtil.SafeForOneLineScript(this.RevisedText).Replace("\"", "&quts;") + "\",");
            sb.Append("\"FailedRules\":[");
            // counter and counter2 only decide whether a comma precedes the next element, so the
            // first element of each array has none.
            int counter = 0;
            foreach (IRule r in FailedRules.Values)
            {
                if (counter > 0) sb.Append(",");
                counter++;
                sb.Append("{\"RuleName\":\"" + r.Name + "\",\"RuleActions\":[");
                int counter2 = 0;
                foreach (RuleAction ra in r.FailActions)
                {
                    string Notification = StatUtil.SafeForOneLineScript(ra.Notification);
                    if (counter2 > 0) sb.Append(",");
                    counter2++;
                    sb.Append("{\"ActionType\":\"" + ra.ActionType + "\",\"Notification\":\"" + Notification + "\"}");
                }
                sb.Append("],");
                sb.Append("\"Triggers\":[");
                // Resetting counter2 lets the Triggers array start without a leading comma even
                // though dictionary rows and regex captures share it.
                counter2 = 0;
                if (RulesDictionaryTexts.ContainsKey(r.Name))
                {
                    foreach (DataRow row in RulesDictionaryTexts[r.Name])
                    {
                        if (counter2 > 0) sb.Append(",");
                        counter2++;
                        // Trigger texts go through JavaScriptStringEncode, which escapes quotes
                        // and backslashes for use inside a JSON string; WordTypeName is inserted
                        // as it is.
                        sb.Append("{\"TriggerText\":\"" + HttpUtility.JavaScriptStringEncode(row["Word"].ToString()) + "\",\"TriggerType\":\"" + row["WordTypeName"] + "\"}");
                    }
                }
                if (RulesFailedMatches.ContainsKey(r.Name))
                {
                    foreach (Match m in RulesFailedMatches[r.Name].Captures)
                    {
                        if (counter2 > 0) sb.Append(",");
                        counter2++;
                        sb.Append("{\"TriggerText\":\"" + HttpUtility.JavaScriptStringEncode(m.Value) + "\",\"TriggerType\":\"RegEx\"}");
                    }
                }
                sb.Append("]");
                sb.Append("}");
            }
            sb.Append("],");
            sb.Append("\"PassedRules\":[");
            counter = 0;
            foreach (IRule r in PassedRules.Values)
            {
                if (counter > 0) sb.Append(",");
                counter++;
                sb.Append("{\"RuleName\":\"" + r.Name + "\",\"RuleActions\":[");
                int counter2 = 0;
                foreach (RuleAction ra in r.PassActions)
                {
                    string Notification = StatUtil.SafeForOneLineScript(ra.Notification);
                    if (counter2 > 0) sb.Append(",");
                    counter2++;
                    sb.Append("{\"ActionType\":\"" + ra.ActionType + "\",\"Notification\":\"" + Notification + "\"}");
                }
                sb.Append("],");
                sb.Append("\"Triggers\":[");
                counter2 = 0;
                if (RulesDictionaryTexts.ContainsKey(r.Name))
                {
                    foreach (DataRow row in RulesDictionaryTexts[r.Name])
                    {
                        if (counter2 > 0) sb.Append(",");
                        counter2++;
                        sb.Append("{\"TriggerText\":\"" + HttpUtility.JavaScriptStringEncode(row["Word"].ToString()) + "\",\"TriggerType\":\"" + row["WordTypeName"] + "\"}");
                    }
                }
                if (RulesPassedMatches.ContainsKey(r.Name))
                {
                    foreach (Match m in RulesPassedMatches[r.Name].Captures)
                    {
                        if (counter2 > 0) sb.Append(",");
                        counter2++;
                        sb.Append("{\"TriggerText\":\"" + HttpUtility.JavaScriptStringEncode(m.Value) + "\",\"TriggerType\":\"RegEx\"}");
                    }
                }
                sb.Append("]");
                sb.Append("}");
            }
            sb.Append("]");
            sb.Append("}");
            return sb.ToString();
        }
        public string ToHTMLSummery()
        {
            return "";
        }
        /// <summary>
        /// Creates an ACTUAL trace
        /// </summary>
        /// <returns></returns>
        public string ToTrace()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Input Name\t" + InputName);
            sb.Append("(" + InputType + ")\n");
            if (this.IsValid)
                sb.Append("\tInput Validation Result\tValid\n");
            else
                sb.Append("\tInput Validation Result\tInvalid\n");
            sb.Append("\tInput Recommended Action\t" + this.TextFinalAction("") + "\n");
            sb.Append("\tInput Original Text\t" + StatUtil.SafeForOneLineScript(this.OriginalText) + "\n");
            // Same in-place fill of RevisedText as the other reports.
            if (this.RevisedText == null)    this.RevisedText = this.OriginalText;
            sb.Append("\n\tInput Revised Text\t" + StatUtil.SafeForOneLineScript(this.RevisedText) + "\n");
            sb.Append("\tInput Failed Rules\t(" + FailedRules.Count + ")\n");
            foreach (IRule r in FailedRules.Values)
            {
                foreach (RuleAction ra in r.FailActions)
                {
                }
                if (RulesDictionaryTexts.ContainsKey(r.Name))
                {
                    foreach (DataRow row in RulesDictionaryTexts[r.Name])
                    {
                    }
                }
                if (RulesFailedMatches.ContainsKey(r.Name))
                {
                    foreach (Match m in RulesFailedMatches[r.Name].Captures)
                    {
                    }
                }
            }
            sb.Append("\n\tPassed Rules\t(" + PassedRules.Count + ")\n");
            foreach (IRule r in PassedRules.Values)
            {
                foreach (RuleAction ra in r.PassActions)
                {
                    string Notification = StatUtil.SafeForOneLineScript(ra.Notification);
                }
                if (RulesDictionaryTexts.ContainsKey(r.Name))
                {
                    foreach (DataRow row in RulesDictionaryTexts[r.Name])
                    {
                    }
                }
                if (RulesPassedMatches.ContainsKey(r.Name))
                {
                    foreach (Match m in RulesPassedMatches[r.Name].Captures)
                    {
                    }
                }
            }
            sb.Append("\n");
            return sb.ToString();
        }

        /// <summary>
        /// Shifts four caller-owned scores using every adjustScore action of passed and failed
        /// rules, weighted by how much evidence the rule had. Actions are first collected in order,
        /// passed rules before failed ones, then applied one by one, so the order matters if
        /// AdjustScore is not additive.
        /// </summary>
        public void AdjustScors(ref double avgCommercialIntent, ref double avgTrust, ref double avgQality, ref int spamScore)
        {
            // Insertion-index keys keep the collected actions in discovery order, with each action
            // paired with its evidence count.
            SortedDictionary<int, KeyValuePair<RuleAction, int>> final_actions = new SortedDictionary<int, KeyValuePair<RuleAction, int>>();
            foreach (IRule r in PassedRules.Values)
            {
                foreach (RuleAction ra in r.PassActions)
                {
                    if (ra.ActionType == "adjustScore")
                    {
                        if (r is RuleLogic)
                        {
                            // For a RuleLogic rule the weight is the raw number of dictionary
                            // rows, duplicates and wildcard row included; with no rows for the
                            // rule the action is skipped.
                            if (RulesDictionaryTexts.ContainsKey(r.Name))
                            {
                                final_actions.Add(final_actions.Count, new KeyValuePair<RuleAction, int>(ra, RulesDictionaryTexts[r.Name].Count()));
                            }
                        }
                        else
                        {
                            if (RulesPassedMatches.ContainsKey(r.Name))
                            {
                                Match matchs = RulesPassedMatches[r.Name];
                                // For passed regex rules the count starts at 1 and gains one per
                                // successful match in the NextMatch chain, so a single hit gives 2
                                // and a failed stored match gives 1.
                                int count = 1;
                                while (matchs.Success) {
                                    matchs = matchs.NextMatch();
                                    count++;
                                }
                                final_actions.Add(final_actions.Count, new KeyValuePair<RuleAction, int>(ra, count));
                            }
                        }
                    }
                }
            }
            foreach (IRule r in FailedRules.Values)
            {
                foreach (RuleAction ra in r.FailActions)
                {
                    if (ra.ActionType == "adjustScore")
                    {
                        if (r is RuleLogic)
                        {
                            if (RulesDictionaryTexts.ContainsKey(r.Name))
                            {
                                final_actions.Add(final_actions.Count, new KeyValuePair<RuleAction, int>(ra, RulesDictionaryTexts[r.Name].Count()));
                            }
                        }
                        else
                        {
                            if (RulesFailedMatches.ContainsKey(r.Name))
                            {
                                // For failed regex rules the count starts at 0, so it equals the
                                // number of successful matches in the chain: two hits give 2.
                                Match matchs = RulesFailedMatches[r.Name];
                                int count = 0;
                                while (matchs.Success)
                                {
                                    matchs = matchs.NextMatch();
                                    count++;
                                }
                                final_actions.Add(final_actions.Count, new KeyValuePair<RuleAction, int>(ra, count));
                            }
                        }
                    }
                }
            }
            foreach (KeyValuePair<RuleAction, int> pair in final_actions.Values)
            {
                RuleAction ra = pair.Key;
                if (ra.ActionType == "adjustScore")
                {
                    // AdjustScoreType chooses which running value changes; an unrecognised type
                    // leaves every score untouched.
                    switch (ra.AdjustScoreType)
                    {
                        case "trust":
                            ra.AdjustScore(ref avgTrust, pair.Value);
                            break;
                        case "grammar":
                            ra.AdjustScore(ref avgQality, pair.Value);
                            break;
                        case "spam":
                            // The int spam score is adjusted through a double copy and truncated
                            // back, e.g. 7.9 becomes 7.
                            double temp = spamScore;
                            ra.AdjustScore(ref temp, pair.Value);
                            spamScore = (int)temp;
                            break;
                        case "commercial":
                            ra.AdjustScore(ref avgCommercialIntent, pair.Value);
                            break;
                        default:
                            break;
                    }
                }
            }
        }
    }
}
