/*
 * Checks StatUtil's writers that turn DataSets into JSON, XML and HTML, its error DataSet, XML
 * attribute escaping, MD5 hashing and diacritic removal, plus WordPhraseMatch's wildcard pattern
 * and HandleException's event log entry. Items builds two tables: one with a value full of
 * characters to escape next to a null, and one empty, so each writer's escaping and empty cases
 * show.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;
using ZalvoVel;
using ZalvoVel.Validation;

public class StatUtilTests
{
    private static DataSet Items()
    {
        DataSet ds = new DataSet("my set");
        DataTable items = ds.Tables.Add("item");
        items.Columns.Add("id", typeof(int));
        items.Columns.Add("name");
        items.Rows.Add(1, "a \"b\" <c>\t&\n");
        items.Rows.Add(2, DBNull.Value);
        ds.Tables.Add("empty").Columns.Add("x");
        return ds;
    }

    [Fact]
    public void Dataset2JsonWritesEachTableAsAnArrayOfRows()
    {
        // Quotes, tab and newline get backslashes while '<' and '&' stay raw; numbers are written
        // as strings, a null as "", an empty table as [] and a set with no tables as {}.
        Assert.Equal("{\"item\":[{\"id\":\"1\",\"name\":\"a \\\"b\\\" <c>\\t&\\n\"},{\"id\":\"2\",\"name\":\"\"}],\"empty\":[]}", StatUtil.Dataset2Json(Items()));
        Assert.Equal("{}", StatUtil.Dataset2Json(new DataSet()));
    }

    [Fact]
    public void DatasetToSimpleXmlStringWritesRowsAsAttributes()
    {
        // The space in the set's name becomes '_', and each table is wrapped in an element named
        // after it plus "s".
        Assert.Equal("<my_set><items><item id=\"1\" name=\"a &quot;b&quot; &lt;c&gt;\t&amp;\n\"/><item id=\"2\" name=\"\"/></items><emptys></emptys></my_set>",
            StatUtil.DatasetToSimpleXmlString(Items()));
    }

    [Fact]
    public void DataTable2htmlTableAlternatesRowClasses()
    {
        // The first data row is 'even' and the second 'odd'.
        Assert.Equal("<table style='width:100%;'><tr><th>id</th><th>name</th></tr><tr class='even'><td>1</td><td>a &quot;b&quot; &lt;c&gt;\t&amp;\n</td></tr><tr class='odd'><td>2</td><td></td></tr></table>",
            StatUtil.DataTable2htmlTable(Items().Tables[0]));
    }

    [Fact]
    public void ErrorDatasetHasARowPerExceptionFromTheOutermost()
    {
        // One row per exception, following InnerException out to in.
        DataTable errors = StatUtil.ErrorDataset(new Exception("outer", new InvalidOperationException("inner"))).Tables["errors"];

        Assert.Equal(new[] { "outer", "inner" }, errors.Rows.Cast<DataRow>().Select(r => r["error"].ToString()));
    }

    [Fact]
    public void XmlProperyDecodeReversesEncodeAndUnfoldsNestedAmpersands()
    {
        string text = "a<b> & \"c\" 'd' \\e";

        Assert.Equal("a&lt;b&gt; &amp; &quot;c&quot; &#39;d&#39; &#92;e", StatUtil.XmlProperyEncode(text));
        Assert.Equal(text, StatUtil.XmlProperyDecode(StatUtil.XmlProperyEncode(text)));
        // Decoding repeats until no "&amp;" is left, so the three nested layers end as a single
        // "&".
        Assert.Equal("&", StatUtil.XmlProperyDecode("&amp;amp;amp;"));
    }

    [Fact]
    public void SafeXMLFindAttributesEscapesFindValuesOnly()
    {
        // Only the find attribute is escaped; the replace value and the "&amp;" already in the
        // content stay as they were.
        Assert.Equal("<r find=\"a&lt;b&amp;c\" replace=\"&lt;x><y>\"/><s>&amp;</s>", StatUtil.SafeXMLFindAttributes("<r find=\"a<b&c\" replace=\"<x><y>\"/><s>&amp;</s>"));
    }

    [Fact]
    public void HashAndDiacritics()
    {
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", StatUtil.getMd5Hash("abc"));
        // Accents are stripped and case is kept.
        Assert.Equal("cafe naive Ecole", StatUtil.RemoveDiacritics("café naïve École"));
    }

    [Fact]
    public void WildcardMatchBuildsItsRegExFromTheText()
    {
        // Each letter becomes a class of its lower and upper case (with '|' in it), repeated one
        // or more times, with lazy runs of non-letters allowed around each letter.
        Assert.Equal("[^a-zA-Z]{0,}?[a|A]{1,}[^a-zA-Z]{0,}?[b|B]{1,}[^a-zA-Z]{0,}?", WordPhraseMatch.GetWildcardRegEx("ab"));

        DataTable phrases = new DataTable();
        foreach (string column in new[] { "MetchType", "Text", "ScoreFactor", "DictionaryName", "RegEx", "RegExReplace" })
            phrases.Columns.Add(column);
        // The row is given in the order of the columns added above; the "ignored" RegEx column
        // plays no part, since a wildcard match builds its own pattern from Text.
        WordPhraseMatch match = new WordPhraseMatch(phrases.Rows.Add(" Wildcard ", "FREE", "0", "spam|Spam words", "ignored", ""));

        Assert.Equal("wildcard", match.MetchType);
        Assert.Equal("spam", match.DictionaryType);
        // A ScoreFactor of "0" comes out as 1.
        Assert.Equal(1, match.ScoreFactor);
        Assert.Matches(match.RegEx, "get it F.R.E.E now");
        // "fee" has no 'r', so it does not match.
        Assert.DoesNotMatch(match.RegEx, "fee");
    }

    [Fact]
    public void HandleExceptionWritesAnEntryToTheEventLog()
    {
        // .ci/run sets MONO_EVENTLOG_TYPE=local:<folder>, where Mono keeps the entries.
        string eventLog = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
        Assert.StartsWith("local:", eventLog);
        string message = "handled " + Guid.NewGuid();

        StatUtil.HandleException(new Exception(message));

        // "local:" is six characters long, so Substring(6) leaves the folder, and the entries are
        // files under its Application folder.
        Assert.Contains(Directory.GetFiles(Path.Combine(eventLog.Substring(6), "Application")),
            file => File.ReadAllText(file).Contains(message));
    }
}
