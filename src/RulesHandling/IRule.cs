/*
 * Defines a named validation rule that checks text, may rewrite it through the ref parameter, and
 * records its outcome and pass or fail actions in the analysis result.
 */
using System.Collections.Generic;

namespace ZalvoVel.RulesHandling
{
    public interface IRule
    {
        string Name { get; set; }
        List<RuleAction> FailActions { get; set; }
        List<RuleAction> PassActions { get; set; }

        bool Validate(ref string text, ref AnalysisResult res,ResourceProxy resourceproxy);
        void HandleAnalysisResult(bool b, ref AnalysisResult res);
    }
}
