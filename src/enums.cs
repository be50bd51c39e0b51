/*
 * Holds two nested enums and nothing else: request kinds and reactions to an analysis, which are
 * named here but given no behaviour. Their values follow declaration order, starting at 0.
 */
namespace ZalvoVel
{
    public class enums
    {
        public enums()
        { }
        public enum RequestType
        {
            GetServiceStatus,
            GetResemblingTexts,
            GetWordsStatistics,
            RefreshSearchLogicDLL,
            DictionaryLookup,
            FormValidation,
            RefreshSearchIndex,
            Classify,
            RefreshCorpusData
        }
        public enum AnalysisReaction
        {
            DoNothing,
            ChangeNotificationAndHide,
            DisplayNotification,
            BlockAndDisplayMandatoryPrompt,
            BlockSpam,
            AdjustScore

        }
    }
}
