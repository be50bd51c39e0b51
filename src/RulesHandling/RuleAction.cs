/*
 * Turns one XML action element into settings and applies them: the constructor reads the
 * attributes once, Reaction maps the action type to an analysis reaction, and AdjustScore changes
 * a score according to how often something occurred. The adjustScore attributes are read only when
 * actionType is "adjustScore", so for any other type those settings keep their empty or zero
 * defaults and AdjustScore leaves the score unchanged.
 */
using System.Xml;

namespace ZalvoVel.RulesHandling
{
    public  class RuleAction
    {
        XmlNode xmlNode = null;

        string _ActionType = "";
        string _Duration = "";
        string _Notification = "";
        string _AdjustScoreType = "";
        /// <summary>
        /// Number of leading occurrences AdjustScore skips before it applies any change.
        /// </summary>
        int _AdjustScoreOverLookCount = 0;
        /// <summary>
        /// Cap on how many occurrences after the skipped ones may change the score; 0 means none
        /// do.
        /// </summary>
        int _AdjustScoreMaxCount = 0;
        /// <summary>
        /// The first counted occurrence uses the first-hit price and operator; every later counted
        /// one uses the regular hit pair.
        /// </summary>
        double _AdjustScoreFirstHitPrice = 0;
        double _AdjustScoreHitPrice = 0;
        string _AdjustScoreFirstHitOperator = "";
        string _AdjustScoreHitOperator = "";

        public string AdjustScoreType
        {
            get { return _AdjustScoreType;}
            set { _AdjustScoreType = value; }
        }

        public int AdjustScoreOverLookCount
        {
            get { return _AdjustScoreOverLookCount; }
            set { _AdjustScoreOverLookCount = value; }
        }

        public int  AdjustScoreMaxCount
        {
            get { return _AdjustScoreMaxCount; }
            set { _AdjustScoreMaxCount = value; }
        }

        public double  AdjustScoreFirstHitPrice
        {
            get { return _AdjustScoreFirstHitPrice; }
            set { _AdjustScoreFirstHitPrice = value; }
        }

        public double  AdjustScoreHitPrice
        {
            get { return _AdjustScoreHitPrice; }
            set { _AdjustScoreHitPrice = value; }
        }

        public string  AdjustScoreFirstHitOperator
        {
            get { return _AdjustScoreFirstHitOperator; }
            set { _AdjustScoreFirstHitOperator = value; }
        }

        public string AdjustScoreHitOperator
        {
            get { return _AdjustScoreHitOperator; }
            set { _AdjustScoreHitOperator = value; }
        }

        public string Notification
        {
            get { return _Notification; }
            set { _Notification = value; }
        }

        public enums.AnalysisReaction Reaction
        {
            get
            {
                // Matching is case-sensitive, and any other value, including "adjustScore" and the
                // empty default, maps to DoNothing.
                switch (ActionType)
                {
                    case "doNothing":
                        return enums.AnalysisReaction.DoNothing;
                    case "notifyAndHide":
                        return enums.AnalysisReaction.ChangeNotificationAndHide ;
                    case "blockAndNotify":
                        return enums.AnalysisReaction.BlockAndDisplayMandatoryPrompt ;
                    case "notify":
                        return enums.AnalysisReaction.DisplayNotification;
                    case "blockSpam":
                        return enums.AnalysisReaction.BlockSpam;
                    default:
                        return enums.AnalysisReaction.DoNothing;
                }
            }
        }

        public string ActionType
        {
            get { return _ActionType;}
            set { _ActionType = value; }
        }
        public string Duration
        {
            get { return _Duration; }
            set { _Duration = value; }
        }

        public RuleAction(XmlNode xmlNode)
        {
            this.xmlNode = xmlNode;

            // actionType is required: the attribute indexer returns null for a missing attribute,
            // so reading Value would throw, whereas duration is optional and stays empty when
            // absent.
            ActionType = xmlNode.Attributes["actionType"].Value;

            if (xmlNode.Attributes["duration"] != null)
                Duration = xmlNode.Attributes["duration"].Value;

            // The element's text content, including the text of any child nodes, becomes the
            // notification.
            Notification = xmlNode.InnerText;

            if (ActionType == "adjustScore")
            {
                AdjustScoreFirstHitOperator = xmlNode.Attributes["adjustScoreFirstHitOperator"].Value;
                AdjustScoreHitOperator = xmlNode.Attributes["adjustScoreHitOperator"].Value;
                // A value that fails to parse leaves the field at 0, because TryParse writes the
                // default on failure; the operator and type attributes are read directly and must
                // exist.
                double.TryParse(xmlNode.Attributes["adjustScoreFirstHitPrice"].Value, out _AdjustScoreFirstHitPrice);
                double.TryParse(xmlNode.Attributes["adjustScoreHitPrice"].Value, out _AdjustScoreHitPrice);
                int.TryParse(xmlNode.Attributes["adjustScoreMaxCount"].Value, out _AdjustScoreMaxCount);
                int.TryParse(xmlNode.Attributes["adjustScoreOverLookCount"].Value, out _AdjustScoreOverLookCount);

                AdjustScoreType = xmlNode.Attributes["adjustScoreType"].Value;
            }
        }

        /// <summary>
        /// Example: skip count 1, max 2, first hit "add" 5, later hits "multiply" 2, score 10 and 4
        /// occurrences: i=0 is skipped, i=1 adds 5 giving 15, i=2 multiplies to 30, and i=3 is over
        /// the cap, so the result is 30.
        /// </summary>
        internal void AdjustScore(ref double score,int occuranceCount)
        {
            int mcount = 0;
            for (int i = 0; i < occuranceCount;i++)
            {
                if (i >= AdjustScoreOverLookCount)
                {
                    if (mcount < AdjustScoreMaxCount)
                    {
                        mcount++;
                        // Hit number 1 takes the first-hit pair; hits 2 and up take the regular
                        // pair.
                        string oper = mcount == 1 ? AdjustScoreFirstHitOperator : AdjustScoreHitOperator;
                        double price = mcount == 1 ? AdjustScoreFirstHitPrice : AdjustScoreHitPrice;
                        // An unrecognized operator leaves the score as it is but still uses up one
                        // allowed hit; dividing by a zero price gives infinity or NaN, not an
                        // exception.
                        switch (oper)
                        {
                            case "add":
                                score += price;
                                break;
                            case "reduce":
                                score -= price;
                                break;
                            case "multiply":
                                score *= price;
                                break;
                            case "divide":
                                score /= price;
                                break;
                            case "set":
                                score = price;
                                break;


                        }
                    }
                }
            }
        }
    }
}
