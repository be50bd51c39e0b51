/*
 * Checks the link to the ObdeRen dictionary server and the Logic rules that count its words. A
 * DictionaryLookup returns a table of the dictionary words found in a text, each with its word
 * type. ResourceProxy wraps the server with a cache kept per request type and a retry on a new
 * channel. RulesSet.Validate takes such a proxy, so the Logic rules Polite (word counts) and Tone
 * (percentages) can weigh foul and spam words, while the RegEx rule MaskPhone runs beside them on
 * the "blog" page's controls.
 */
using System;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Xunit;
using ZalvoVel;
using ZalvoVel.Communication;
using ZalvoVel.RulesHandling;

// Against the ObdeRen server stand-in that stubs/start.sh starts, with stubs/ObdeRenServer/dictionary.tsv.
public class ObdeRenTests
{
    private const string Rules = @"<rulePack>
  <Rule name=""Polite"" ruleType=""Logic"" maxFoulLanguageWords=""1"" maxSpamWords=""2"">
    <FailActions><Action actionType=""blockAndNotify"">Please keep it polite</Action></FailActions>
  </Rule>
  <Rule name=""Tone"" ruleType=""Logic"" maxFoulLanguageWordsPercent=""20"" maxSpamWordsPercent=""10"" />
  <Rule name=""MaskPhone"" ruleType=""RegEx"">
    <RegEx doNot=""false"" doReplace=""true"" find=""\d{3}-\d{4}"" replace=""#"">No phone numbers</RegEx>
  </Rule>
  <TargetControl id=""comment"" type=""textarea"">
    <RuleReferance name=""MaskPhone"" />
    <RuleReferance name=""Polite"" />
    <TargetPage url=""blog"" />
  </TargetControl>
  <TargetControl id=""title"" type=""text"">
    <RuleReferance name=""Tone"" />
    <TargetPage url=""blog"" />
  </TargetControl>
</rulePack>";

    /// <summary>
    /// Each call parses the pack again and uses a new proxy, so no cached lookup carries over
    /// between validations.
    /// </summary>
    private static AnalysisResult Validate(string control, string type, string text)
    {
        return new RulesSet(Rules).Validate("blog", control, type, text, DateTime.Now, new ResourceProxy(ServerLink.ObdeRenServer));
    }

    /// <summary>
    /// Flattens the first table of a lookup to "word type" strings that are easy to compare.
    /// </summary>
    private static string[] Words(DataSet ds)
    {
        return ds.Tables[0].Rows.Cast<DataRow>().Select(r => r["Word"] + " " + r["WordTypeName"]).ToArray();
    }

    [Fact]
    public void ServerLinkAnswersADictionaryLookup()
    {
        // "DAMN" and "damn" give a single row, so the lookup ignores case and reports each word
        // once.
        Assert.Equal(new[] { "damn FoulLanguage", "casino Spam" },
            Words(ServerLink.ObdeRenServer.GetServiceData(enums.RequestType.DictionaryLookup, "What a DAMN casino, damn")));
    }

    [Fact]
    public void InitProxyReturnsWithTheServerUp()
    {
        ServerLink.InitProxy();
        // Both ServerLink classes get their proxies set up; an empty text then yields no rows.
        EvreRen.Communication.ServerLink.InitProxy();

        Assert.Empty(Words(EvreRen.Communication.ServerLink.ObdeRenServer.GetServiceData(enums.RequestType.DictionaryLookup, "")));
        Assert.Equal(new[] { "idiot FoulLanguage" }, Words(ServerLink.ObdeRenServer.GetServiceData(enums.RequestType.DictionaryLookup, "idiot")));
    }

    [Fact]
    public void ResourceProxyCachesByRequestTypeUnlessToldNotTo()
    {
        ResourceProxy proxy = new ResourceProxy(ServerLink.ObdeRenServer);

        DataSet first = proxy.GetServiceData(enums.RequestType.DictionaryLookup, new object[] { "damn" });
        // The cache ignores the arguments, so the "casino" request returns the very DataSet cached
        // for "damn".
        Assert.Same(first, proxy.GetServiceData(enums.RequestType.DictionaryLookup, new object[] { "casino" }));
        // Passing true skips the cache, but the next line shows the result is not stored in it:
        // "crap" still gets the cached "damn" answer.
        Assert.Equal(new[] { "casino Spam" }, Words(proxy.GetServiceData(enums.RequestType.DictionaryLookup, new object[] { "casino" }, true)));
        Assert.Equal(new[] { "damn FoulLanguage" }, Words(proxy.GetServiceData(enums.RequestType.DictionaryLookup, new object[] { "crap" })));
    }

    [Fact]
    public void ResourceProxyRetriesAFailedCallOnANewProxy()
    {
        // Aborting the channel makes the next call fail, and the proxy has to build a new channel
        // and call again.
        ResourceProxy proxy = new ResourceProxy(ServerLink.ObdeRenServer);
        ((ICommunicationObject)proxy.ObdeRenServer).Abort();
        // Mono's ServiceHost may leave a session that connects at once after another ends unanswered.
        Thread.Sleep(1000);

        Assert.Equal(new[] { "viagra Spam" }, Words(proxy.GetServiceData(enums.RequestType.DictionaryLookup, new object[] { "viagra" }, true)));
    }

    [Fact]
    public void LogicRulePassesUnderItsCountAndFailsOverIt()
    {
        // One foul word is within Polite's limit of 1; the second text has two foul words and a
        // phone number.
        AnalysisResult under = Validate("comment", "textarea", "you damn fool");
        AnalysisResult over = Validate("comment", "textarea", "damn this crap, call 555-1234");

        Assert.True(under.OverallPassed);
        Assert.Equal(new[] { "MaskPhone", "Polite" }, under.PassedRules.Values.Select(r => r.Name));
        Assert.Equal(new[] { "MaskPhone", "Polite" }, over.FailedRules.Values.Select(r => r.Name));
        // Only the digits of the match turn into '#'; the dash stays.
        Assert.Equal("damn this crap, call ###-####", over.RevisedText);
        Assert.Equal("Polite: crap...", over.FailedRulesDescription);
        // The wording follows Polite's blockAndNotify action.
        Assert.Equal("Block submission, Notify user", over.TextFinalAction(""));

        XmlDocument doc = new XmlDocument();
        doc.LoadXml(over.ToXML());
        // ToXML lists each word that triggered Polite, with its word type.
        Assert.Equal(new[] { "damn FoulLanguage", "crap FoulLanguage" },
            doc.SelectNodes("/Input/FailedRules/Rule[RuleName='Polite']/Triggers/Trigger").Cast<XmlNode>()
                .Select(t => t["TriggerText"].InnerText + " " + t["TriggerType"].InnerText));
    }

    [Fact]
    public async Task OneProcessGetsAnAnswerToEveryValidation()
    {
        // The proxies are kept, as a caller may keep them, so that no channel is collected meanwhile.
        ResourceProxy[] proxies = Enumerable.Range(1, 12).Select(i => new ResourceProxy(ServerLink.ObdeRenServer)).ToArray();
        // One task runs the twelve validations in turn, each through its own proxy, and counts
        // those where Tone fails on "damn this".
        Task<int> failed = Task.Run(() => proxies.Count(proxy => new RulesSet(Rules).Validate("blog", "title", "text", "damn this", DateTime.Now, proxy).FailedRules.Count == 1));

        // If the task is still running after 30 seconds, WhenAny returns the delay and the test
        // fails instead of hanging.
        Assert.Same(failed, await Task.WhenAny(failed, Task.Delay(TimeSpan.FromSeconds(30))));
        Assert.Equal(12, await failed);
    }

    [Fact]
    public void LogicRuleLimitsCountOnlyTheirOwnWordType()
    {
        // One foul word and two spam words are within Polite's limits; one spam word in six is
        // over Tone's 10%, with no foul words.
        Assert.True(Validate("comment", "textarea", "damn casino viagra").OverallPassed);
        Assert.Equal("Tone", Validate("title", "text", "win big at the casino tonight").FailedRules.Values.Single().Name);
    }

    [Fact]
    public void LogicRulePassesUnderItsPercentAndFailsOverIt()
    {
        // One dictionary word in two is 50%; in nine, 11%.
        Assert.Equal("Tone", Validate("title", "text", "damn this").FailedRules.Values.Single().Name);
        Assert.Equal("Tone", Validate("title", "text", "damn, this is a long and otherwise friendly message").PassedRules.Values.Single().Name);
    }

    [Fact]
    public void ValidateLogicRunsOnlyTheLogicRulesAndCarriesTheSpamLimits()
    {
        // ValidateLogic runs only the Logic rules, so MaskPhone never masks the phone number.
        AnalysisResult res = new RulesSet(Rules).ValidateLogic("blog", "comment", "textarea", "damn this crap, call 555-1234",
            DateTime.Now, new ResourceProxy(ServerLink.ObdeRenServer));

        Assert.Equal("damn this crap, call 555-1234", res.RevisedText);
        Assert.True(res.ValidatedControl.ShouldCheckSpam);
        Assert.Equal(2, res.ValidatedControl.MaxSpamWords);
        // Polite sets no percentage, so the control reports -1 for it.
        Assert.Equal(-1, res.ValidatedControl.MaxSpamWordsPercent);
        // Each call gets the "f." prefix and its own line; the Replace makes the comparison
        // independent of the platform's newline.
        Assert.Equal("f.ObdeRenFailedRule('Polite',2);\nf.ObdeRenTextRevised('');\nf.ObdeRenBlockAndDisplayMandatoryPrompt(2);\n",
            res.LogicToJavascript("f.", "").ToString().Replace(Environment.NewLine, "\n"));
    }
}
