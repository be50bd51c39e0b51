/*
 * xUnit tests that pin down two parts of the classifier. The first is the Tokenizer's output:
 * lowercase tokens joined by commas, with "." closing sentences. The tests also check the e-mails
 * and URLs it collects. The second is how TokenList counts positives and negatives per category,
 * both before and after a BinaryFormatter round trip. TokenList's category tables are static, so
 * they must be filled before AddListing runs.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;
using ZalvoVel.SkepticClassifier;

public class TextAnalysisTests
{
    [Fact]
    public void TokenizeJoinsWordsMarksSentencesAndCollectsMailsAndLinks()
    {
        Tokenizer tokenizer = new Tokenizer();

        string tokens = tokenizer.Tokenize("Hello big World. Write to me at John@Example.com or see www.example.com/page today", false);

        // The e-mail is split at its dots and loses '@' in the token string, and the text gains a
        // closing ".".
        Assert.Equal("hello,big,world,.,write,to,me,at,john,.,example,.,com,or,see,www,.,example,.,com,.,page,today,.", tokens);
        Assert.Equal(new[] { "john@example.com" }, tokenizer.eMails);
        Assert.Equal(new[] { "http://www.example.com/page" }, tokenizer.Urls.Keys);
    }

    [Fact]
    public void SampleStopsPastItsWordCountAndCollectsNothing()
    {
        Tokenizer tokenizer = new Tokenizer();

        // Passing 3 still keeps the fourth word, then an empty token and "."; the e-mail past the
        // cut is not collected.
        Assert.Equal("one,two,three,four,,.", tokenizer.Tokenize("one two three four five mail a@b.com", 3, true));
        Assert.Empty(tokenizer.eMails);
        Assert.Empty(tokenizer.Urls);
    }

    [Fact]
    public void TagsEndSentencesScriptsAreSkippedAndLongRunsAreCut()
    {
        Tokenizer tokenizer = new Tokenizer();

        // Closing tags end sentences and script bodies vanish. "3cats" loses its digit,
        // apostrophes stay, and the alphabet run is cut to twenty letters.
        Assert.Equal("fish,.,chips,.,done,.,cats,it's,abcdefghijklmnopqrst,.",
            tokenizer.Tokenize("<p>Fish</p><p>chips</p><script>var x = 1;</script>done 3cats it's abcdefghijklmnopqrstuvwxyz", false));
        // An entity's name is dropped, and an '&' in a tag takes nothing from the words before it.
        Assert.Equal("tom,.,jerry,it,.,s,.,fun,.,,.", tokenizer.Tokenize("Tom&amp;Jerry it&#39;s <a href='?a=1&b=2;'>fun</a>", false));
    }

    [Fact]
    public void LargestBodyPutsTheLongestBlockFirst()
    {
        Tokenizer tokenizer = new Tokenizer();
        // Set before Tokenize so the longest block is tracked.
        tokenizer.LargestBody = true;

        string tokens = tokenizer.Tokenize("<div>short one</div><div>a much longer body of text is here</div><p>x</p>", false);

        Assert.Equal(",.,a,much,longer,body,of,text,is,here", tokenizer.LargestBodyText);
        // The longest block's text leads, and the remaining text follows with no separator.
        Assert.StartsWith(tokenizer.LargestBodyText + "short,one", tokens);
    }

    [Fact]
    public void AddListingCountsPositivesForTheCategoryAndNegativesForForeignOnes()
    {
        // "sports/foot" is football's sibling, not its ancestor.
        TokenList root = new TokenList(new Dictionary<int, string> { { 1, "sports/football" }, { 2, "cooking" }, { 3, "sports/foot" } });
        // These static tables are shared by every TokenList, and AddListing reads them.
        TokenList.VisibleCatByIDs = new Dictionary<int, string> { { 1, "sports/football" }, { 2, "cooking" }, { 3, "sports/foot" } };
        TokenList.catsPathParts = new Dictionary<string, string[]> { { "sports/football", new[] { "sports", "football" } }, { "cooking", new[] { "cooking" } }, { "sports/foot", new[] { "sports", "foot" } } };
        // Zero entries give every category a key before any count is added.
        TokenList.CatTotalPositive = new Dictionary<int, long> { { 1, 0 }, { 2, 0 }, { 3, 0 } };
        TokenList.CatTotalNegative = new Dictionary<int, long> { { 1, 0 }, { 2, 0 }, { 3, 0 } };

        // Count 3 for football gives the leaf 3 positives and cooking 3 total negatives. The
        // sibling "sports/foot" gains no positives.
        root.AddListing(1, "Goal kick", 3);
        // Each word of the listing, lowercased, is one level of the tree.
        TokenList leaf = root["goal"]["kick"];
        Assert.Equal(3, leaf.catPosCounts[1]);
        Assert.Equal(0, leaf.catNegCounts[1]);
        Assert.Equal(3, TokenList.CatTotalNegative[2]);
        Assert.Equal(0, TokenList.CatTotalPositive[3]);

        // A saved and reloaded tree goes on counting where it stopped.
        using (MemoryStream saved = new MemoryStream())
        {
            // Static fields are not serialized, so the category tables carry over only because the
            // process keeps them.
            new BinaryFormatter().Serialize(saved, root);
            saved.Position = 0;
            root = (TokenList)new BinaryFormatter().Deserialize(saved);
        }
        // Re-fetched because deserializing built new objects, so the old leaf belongs to the
        // discarded tree.
        leaf = root["goal"]["kick"];
        root.AddListing(2, "goal kick", 2);
        Assert.Equal(2, leaf.catPosCounts[2]);
        // Cooking turns positive here: its negatives are seeded from football's 3; football, now
        // foreign to this listing, gains 2.
        Assert.Equal(3, leaf.catNegCounts[2]);
        Assert.Equal(2, leaf.catNegCounts[1]);
        Assert.Equal(2, TokenList.CatTotalPositive[2]);
        Assert.Equal(2, leaf.ocurances);
        // "kick" ends the listing, so the leaf has no entries below it.
        Assert.Empty(leaf);
    }
}
