/*
 * Declares an empty RuleValidationResult class and AnalysisReaction, five reactions from DoNothing
 * to BlockSpam.
 */
using ZalvoVel.RulesHandling;

namespace ZalvoVel.RulesHandling
{
    public class RuleValidationResult
    {
    }

    public enum AnalysisReaction
    {
        DoNothing,
        ChangeNotificationAndHide,
        DisplayNotification,
        BlockAndDisplayMandatoryPrompt,
        BlockSpam
    }
}
