/*
 * Checks RulesSet's RegEx rules with no dictionary server, by passing a null proxy. A find pattern
 * fails its rule when it matches, doNot inverts that, and doReplace masks the match with the
 * replace text. A <_ACRX_ n% _> placeholder becomes a share of the text's length. Controls are
 * picked by id, name, type and page, with '*' patterns, and each AnalysisResult holds the failed
 * and passed rules, their matches, the revised text and the action the fail actions call for.
 */
using System;
using Xunit;
using ZalvoVel.RulesHandling;

public class RulesSetTests
{
    // Raw '<' in a find="" attribute, as rules files keep it.
    public const string Rules = @"<rulePack>
  <Rule name=""NoLinks"" ruleType=""RegEx"">
    <RegEx doNot=""false"" doReplace=""false"" find=""<a href"" replace="""">Links are not allowed</RegEx>
    <FailActions><Action actionType=""blockAndNotify"">Please remove links</Action></FailActions>
  </Rule>
  <Rule name=""MaskPhone"" ruleType=""RegEx"">
    <RegEx doNot=""false"" doReplace=""true"" find=""\d{3}-\d{4}"" replace=""#"">No phone numbers</RegEx>
    <FailActions><Action actionType=""notifyAndHide"">Phone numbers are hidden</Action></FailActions>
  </Rule>
  <Rule name=""NeedsGreeting"" ruleType=""RegEx"">
    <RegEx doNot=""true"" doReplace=""false"" find=""^(Hi|Hello)"" replace="""">Start with a greeting</RegEx>
    <FailActions><Action actionType=""notify"">Please greet us</Action></FailActions>
  </Rule>
  <Rule name=""Shouting"" ruleType=""RegEx"">
    <RegEx doNot=""false"" doReplace=""false"" find=""[A-Z]{<_ACRX_ 10% _>,}"" replace="""">Too many capitals</RegEx>
  </Rule>
  <Rule name=""NoContacts"" ruleType=""RegEx"">
    <RegEx doNot=""false"" doReplace=""false"" find=""\d{3}-\d{4}"" replace="""">No phone numbers</RegEx>
    <RegEx doNot=""false"" doReplace=""false"" find=""\w+@\w+\.com"" replace="""">No mail addresses</RegEx>
  </Rule>
  <Rule name=""Exclaim"" ruleType=""RegEx"">
    <RegEx doNot=""false"" doReplace=""false"" find=""!"" replace="""">Calm down</RegEx>
    <FailActions><Action actionType=""adjustScore"" adjustScoreType=""trust"" adjustScoreFirstHitOperator=""reduce"" adjustScoreFirstHitPrice=""10"" adjustScoreHitOperator=""reduce"" adjustScoreHitPrice=""5"" adjustScoreMaxCount=""2"" adjustScoreOverLookCount=""1"" /></FailActions>
  </Rule>
  <Rule name=""NoPrices"" ruleType=""RegEx"">
    <RegEx doNot=""false"" doReplace=""false"" find=""\$\d+"" replace="""">No prices</RegEx>
    <PassActions><Action actionType=""adjustScore"" adjustScoreType=""commercial"" adjustScoreFirstHitOperator=""add"" adjustScoreFirstHitPrice=""7"" adjustScoreHitOperator=""add"" adjustScoreHitPrice=""7"" adjustScoreMaxCount=""5"" adjustScoreOverLookCount=""0"" /></PassActions>
  </Rule>
  <TargetControl id=""message"" name=""msg"" type=""textarea"">
    <RuleReferance name=""NoLinks"" />
    <RuleReferance name=""MaskPhone"" />
    <RuleReferance name=""NeedsGreeting"" />
    <TargetPage url=""http://www.example.com/contact?ref=1"" />
  </TargetControl>
  <TargetControl id=""sub*"" type=""*"">
    <RuleReferance name=""NoContacts"" />
    <TargetPage url=""contact"" />
  </TargetControl>
  <TargetControl id=""subject"" type=""text"">
    <RuleReferance name=""Shouting"" />
    <TargetPage url=""contact"" />
  </TargetControl>
  <TargetControl id=""comment"" type=""textarea"">
    <RuleReferance name=""Exclaim"" />
    <RuleReferance name=""NoPrices"" />
    <TargetPage url=""blog/*"" autoAsign=""true"" />
  </TargetControl>
</rulePack>";

    /// <summary>
    /// Public so that other test classes can build a result through it.
    /// </summary>
    public static AnalysisResult Validate(string page, string control, string type, string text)
    {
        return new RulesSet(Rules).Validate(page, control, type, text, DateTime.Now.AddMinutes(-1), null);
    }

    [Fact]
    public void MatchFailsTheRuleAndOneCharacterReplaceMasksIt()
    {
        // "Contact" does not equal the control's full page URL; "message" still qualifies through
        // the loose match on id.
        AnalysisResult res = Validate("Contact", "message", "textarea", "Hello, call 555-1234 now");

        Assert.Equal("message", res.ValidatedControl.Id);
        Assert.Equal("Hello, call ###-#### now", res.RevisedText);
        Assert.Equal(new[] { "MaskPhone" }, Array.ConvertAll(new System.Collections.Generic.List<IRule>(res.FailedRules.Values).ToArray(), r => r.Name));
        Assert.Equal("555-1234", res.RulesFailedMatches["MaskPhone"].Value);
        // NoLinks finds no link and NeedsGreeting finds "Hello" at the start, so both pass.
        Assert.Equal(2, res.PassedRules.Count);
        Assert.False(res.OverallPassed);
        // Follows MaskPhone's notifyAndHide action.
        Assert.Equal(ZalvoVel.enums.AnalysisReaction.ChangeNotificationAndHide, res.ActionRequired);
    }

    [Fact]
    public void DoNotFailsWhenThePatternIsMissingAndRecordsNoMatch()
    {
        // "msg" is the control's name attribute and not its id, and it still selects the "message"
        // control.
        AnalysisResult res = Validate("contact", "msg", "textarea", "call me");

        Assert.Equal("NeedsGreeting", Assert.Single(res.FailedRules.Values).Name);
        // A doNot rule fails because nothing matched, so it has no match to record on either side.
        Assert.False(res.RulesFailedMatches.ContainsKey("NeedsGreeting"));
        Assert.False(res.RulesPassedMatches.ContainsKey("NeedsGreeting"));
        Assert.Equal("call me", res.RevisedText);
        // Follows NeedsGreeting's notify action.
        Assert.Equal(ZalvoVel.enums.AnalysisReaction.DisplayNotification, res.ActionRequired);
    }

    [Fact]
    public void PlaceholderIsAShareOfTheTextLength()
    {
        // 10% of 7 characters is one capital in a row; of 56 characters, six.
        AnalysisResult shortText = Validate("contact", "subject", "text", "ok THEN");
        AnalysisResult longText = Validate("contact", "subject", "text", "a long and quite calm message that simply ends with THEN");

        Assert.Equal("Shouting", Assert.Single(shortText.FailedRules.Values).Name);
        // The four capitals of "THEN" fall short of the six the long text needs, so Shouting
        // passes.
        Assert.Empty(longText.FailedRules);
        Assert.Equal("Shouting", Assert.Single(longText.PassedRules.Values).Name);
    }

    [Fact]
    public void EveryRegExOfARuleRunsAndTheLaterMatchIsKept()
    {
        // "subscriber" matches only the "sub*" pattern among the ids.
        AnalysisResult res = Validate("contact", "subscriber", "text", "555-1234 or joe@example.com");

        Assert.Equal("sub*", res.ValidatedControl.Id);
        Assert.Equal("NoContacts", Assert.Single(res.FailedRules.Values).Name);
        // Both patterns match, and the address found by the second one replaces the phone number.
        Assert.Equal("joe@example.com", res.RulesFailedMatches["NoContacts"].Value);
    }

    [Fact]
    public void ControlQualifiesImplicitlyThenExplicitlyThenLoosely()
    {
        // "sub*" comes first and qualifies explicitly, but "subject" qualifies implicitly.
        Assert.Equal("subject", Validate("contact", "subject", "text", "x").ValidatedControl.Id);
        // Explicit: the page "blog/*" is a pattern.
        TargetControl comment = Validate("blog/2026/hello", "comment", "textarea", "x").ValidatedControl;
        Assert.Equal("comment", comment.Id);
        // TargetPages is keyed by the page URL, and autoAsign is read into AutoAsign.
        Assert.True(comment.TargetPages["blog/*"].AutoAsign);
        // Loose: id ignoring case, whatever the page and type.
        Assert.Equal("message", Validate("elsewhere", "MESSAGE", "input", "x").ValidatedControl.Id);
    }

    [Fact]
    public void ControlThatDoesNotQualifyLeavesTheResultWithoutRules()
    {
        // No control id matches "unknown", so no rule runs, even though the text holds a link and
        // a phone number.
        AnalysisResult res = Validate("contact", "unknown", "text", "<a href='x'>555-1234</a>");

        Assert.Null(res.ValidatedControl);
        Assert.Empty(res.FailedRules);
        Assert.Empty(res.PassedRules);
        Assert.True(res.OverallPassed);
        Assert.Equal("Accept submission", res.TextFinalAction(""));
    }
}
