/*
 * Checks how AnalysisResult renders one validation (JavaScript callbacks, final action text, XML,
 * JSON, plain text and HTML) and how it adjusts scores, using results that RulesSetTests.Validate
 * builds from fixed page, control, type and text inputs. Most tests start from the result that
 * Blocked returns, in which two rules fail and one passes. Each test builds its own result, so a
 * test that changes its result does not affect the others.
 */
using System.Xml;
using Xunit;
using ZalvoVel.RulesHandling;

public class AnalysisResultTests
{
    /// <summary>
    /// Every call validates the text anew, so a caller may change the returned result, as the JSON
    /// test does with its trigger, without touching another test's copy.
    /// </summary>
    private static AnalysisResult Blocked()
    {
        // NoLinks blocks, MaskPhone masks and hides; NeedsGreeting passes.
        return RulesSetTests.Validate("contact", "message", "textarea", "Hello <a href='x'>it's</a> 555-1234");
    }

    [Fact]
    public void ToJavascriptCallsBackEachActionTheRevisionAndTheWorstState()
    {
        AnalysisResult res = Blocked();

        // The expected script has one ObdeRenAppandResponse per failed rule, in rule order, then
        // the revised text with the phone number masked and each apostrophe escaped as \', then a
        // final state call for the blocking outcome.
        Assert.Equal(
            "f.ObdeRenAppandResponse('blockAndNotify','Please remove links');\n" +
            "f.ObdeRenAppandResponse('notifyAndHide','Phone numbers are hidden');\n" +
            "f.ObdeRenTextRevised('Hello <a href=\\'x\\'>it\\'s</a> ###-####');\n" +
            "f.ObdeRenBlockAndDisplayMandatoryPrompt(1);\n",
            res.ToJavascript("f."));
        // A worse state given by the caller overrides; a milder one does not.
        Assert.EndsWith("f.ObdeRenBlockSpam(1);\n", res.ToJavascript("f.", "4"));
        Assert.EndsWith("f.ObdeRenBlockAndDisplayMandatoryPrompt(1);\n", res.ToJavascript("f.", "1"));
        // Quotes, backslashes and line breaks stay inside the script's strings.
        Assert.Contains("f.ObdeRenTextRevised('Hello ###-#### C:\\\\');\n", RulesSetTests.Validate("contact", "message", "textarea", "Hello 555-1234 C:\\").ToJavascript("f."));
        // Setting the override changes the notification that the blockAndNotify callback carries,
        // and its apostrophe and line break come out escaped as \' and \n.
        res.OverridenFailedBlockingRuleDescription = "Don't\npost";
        Assert.Contains("f.ObdeRenAppandResponse('blockAndNotify', 'Don\\'t\\npost');\n", res.ToJavascript("f."));
    }

    [Fact]
    public void TextFinalActionTakesTheWorseOfResultAndWorstState()
    {
        AnalysisResult res = Blocked();

        // An empty worst state or "2" leaves the result's own action, and "4" replaces its second
        // part with Handle as spam.
        Assert.Equal("Block submission, Notify user", res.TextFinalAction(""));
        Assert.Equal("Block submission, Notify user", res.TextFinalAction("2"));
        Assert.Equal("Block submission, Handle as spam", res.TextFinalAction("4"));
        Assert.False(res.IsValid);
        Assert.Equal(40, res.GetBaseTrustScore);
    }

    [Fact]
    public void ToXMLListsFailedAndPassedRulesWithTheirTriggers()
    {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(Blocked().ToXML());

        Assert.Equal("Invalid", doc.SelectSingleNode("/Input/ValidationResult").InnerText);
        Assert.Equal("Block submission, Notify user", doc.SelectSingleNode("/Input/RecommendedAction").InnerText);
        // InnerXml shows the markup of the revised text escaped as XML entities, while its
        // apostrophes still carry a backslash.
        Assert.Equal("Hello &lt;a href=\\'x\\'&gt;it\\'s&lt;/a&gt; ###-####", doc.SelectSingleNode("/Input/RevisedText").InnerXml);
        // Reading InnerText returns the plain ampersand, so the original text comes back as it was
        // given once the XML is parsed.
        Assert.Equal("Tom & Jerry", new XmlDocument { InnerXml = RulesSetTests.Validate("contact", "message", "textarea", "Tom & Jerry").ToXML() }.SelectSingleNode("/Input/OriginalText").InnerText);
        XmlNodeList failed = doc.SelectNodes("/Input/FailedRules/Rule");
        // NoLinks is expected first and MaskPhone second, and each trigger is the matched text:
        // "<a href" for the first rule and "555-1234" for the second.
        Assert.Equal(2, failed.Count);
        Assert.Equal("NoLinks", failed[0].SelectSingleNode("RuleName").InnerText);
        Assert.Equal("blockAndNotify", failed[0].SelectSingleNode("RuleActions/RuleAction/ActionType").InnerText);
        Assert.Equal("<a href", failed[0].SelectSingleNode("Triggers/Trigger/TriggerText").InnerText);
        Assert.Equal("555-1234", failed[1].SelectSingleNode("Triggers/Trigger/TriggerText").InnerText);
        Assert.Equal("NeedsGreeting", doc.SelectSingleNode("/Input/PassedRules/Rule/RuleName").InnerText);
    }

    [Fact]
    public void ToJasonToTextAndToHTMLRenderTheSameResult()
    {
        AnalysisResult res = Blocked();

        string json = res.ToJason();
        Assert.StartsWith("{\"InputName\":\"message\",\"InputType\":\"textarea\",\"ValidationResult\":\"Invalid\",\"RecommendedAction\":\"Block submission, Notify user\",", json);
        Assert.Contains("{\"RuleName\":\"MaskPhone\",\"RuleActions\":[{\"ActionType\":\"notifyAndHide\",\"Notification\":\"Phone numbers are hidden\"}],\"Triggers\":[{\"TriggerText\":\"555-1234\",\"TriggerType\":\"RegEx\"}]}", json);
        Assert.EndsWith("\"PassedRules\":[{\"RuleName\":\"NeedsGreeting\",\"RuleActions\":[],\"Triggers\":[]}]}", json);

        string text = res.ToText();
        Assert.Contains("\tValidation Result\tInvalid\n", text);
        Assert.Contains("\tFailed Rules\t(2)\n", text);
        Assert.Contains("\n\t\tFailed Rule:\tMaskPhone\n\t\t\tAction Type:notifyAndHide\tNotification:Phone numbers are hidden\n\t\t\tTrigger Text:555-1234\n", text);
        Assert.Contains("\n\t\tPassed Rule:\tNeedsGreeting\n", text);

        Assert.Contains("<tr><td class='caption' >Validation Result</td><td>Invalid</td></tr>", res.ToHTML());

        // A trigger with quotes and a backslash stays one JSON string.
        res.RulesFailedMatches["MaskPhone"] = System.Text.RegularExpressions.Regex.Match("say \"hi\" C:\\", ".+");
        // The expected JSON escapes each quote as \" and the backslash as \\, so the whole trigger
        // stays a single JSON string.
        Assert.Contains("\"Triggers\":[{\"TriggerText\":\"say \\\"hi\\\" C:\\\\\",\"TriggerType\":\"RegEx\"}]", res.ToJason());
    }

    [Fact]
    public void FailedRulesDescriptionNamesTheLastFailedRegExRule()
    {
        // Both NoLinks and MaskPhone fail, but only MaskPhone, the later one, is named. "Hello"
        // fails no rule, so the description is empty.
        Assert.Equal("MaskPhone", Blocked().FailedRulesDescription);
        Assert.Equal("", RulesSetTests.Validate("contact", "message", "textarea", "Hello").FailedRulesDescription);
    }

    [Fact]
    public void AdjustScorsAppliesEachAdjustScoreActionToItsScore()
    {
        // Four '!': the first is overlooked, then at most two hits of 10 and 5. No price passes
        // NoPrices, whose pass action adds 7 once.
        AnalysisResult res = RulesSetTests.Validate("blog/1", "comment", "textarea", "wow! great! really! yes!");
        double commercial = 0, trust = 100, quality = 50;
        int spam = 3;

        res.AdjustScors(ref commercial, ref trust, ref quality, ref spam);

        // Worked through: trust 100 − 10 − 5 = 85, commercial 0 + 7 = 7, and quality and spam keep
        // the values they were given.
        Assert.Equal(85, trust);
        Assert.Equal(7, commercial);
        Assert.Equal(50, quality);
        Assert.Equal(3, spam);
    }
}
