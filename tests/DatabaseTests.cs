/*
 * Checks the database-facing code against the lists database. The private helpers insert phrases,
 * link types, links and dictionary memberships through Scalar, and each test then reads that data
 * back through Indexes, Phrase and StatUtil. Each test creates its own rows and puts a Guid in
 * names that must not clash across runs. Indexes is reached through static members (WordIndex,
 * PhraseIndex, CurrentActivity), so its state is shared between tests, and the assertions only
 * look at keys the test itself created.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Xunit;
using ZalvoVel;
using ZalvoVel.SearchIndex;

// Against the SQL Server stand-in that stubs/start.sh starts, with the lists database of db/lists.sql.
public class DatabaseTests
{
    /// <summary>
    /// Read once from the "lists" entry of the configuration; Scalar and the reader test both
    /// connect with it.
    /// </summary>
    public static readonly string Lists = ConfigurationManager.ConnectionStrings["lists"].ConnectionString;

    public static object Scalar(string sql, params object[] values)
    {
        return StatUtil.ExecuteScalar(Lists, sql, values.Select((v, i) => new SqlParameter("@p" + i, v)).ToArray());
    }

    private static int Phrase(string text)
    {
        // RETURNING ID makes the insert yield the new key, which the cast takes as the phrase's
        // ID.
        return (int)Scalar("INSERT INTO Phrases (Text) VALUES (@p0) RETURNING ID", text);
    }

    private static void Link(int phrase, int linked, int linkType, int strength)
    {
        // The VALUES list is positional, so the arguments must follow the table's column order:
        // phrase, linked phrase, link type, strength.
        Scalar("INSERT INTO PhraseLinks VALUES (@p0, @p1, @p2, @p3)", phrase, linked, linkType, strength);
    }

    private static int LinkType(string name)
    {
        // The new ID is one more than the largest present, or 101 on an empty table; with IDs up
        // to 105 the type gets 106, so a repeated name still makes a new type.
        return (int)Scalar("INSERT INTO LinkTypes SELECT COALESCE(MAX(ID), 100) + 1, @p0 FROM LinkTypes RETURNING ID", name);
    }

    /// <summary>
    /// Makes a new phrase type named by dictionary and files a new phrase under it with the given
    /// metchType; the type ID is returned so a caller can delete it.
    /// </summary>
    private static int InDictionary(string dictionary, string text, string metchType)
    {
        int type = (int)Scalar("INSERT INTO PhraseTypes (Name) VALUES (@p0) RETURNING ID", dictionary);
        // Phrase(text) runs while the arguments are built, so the phrase exists before the row
        // that refers to it.
        Scalar("INSERT INTO PhrasesPhrasesTypes VALUES (@p0, @p1, @p2)", Phrase(text), type, metchType);
        return type;
    }

    [Fact]
    public void IndexesLoadTheDictionariesAndKeepThemOnAFailedReload()
    {
        // The part after '|' is the key WordIndex uses, and the part before it is the flag, as the
        // Flags and DictionaryType assertions show.
        string dictionary = "Dictionary " + Guid.NewGuid();
        InDictionary("spam|" + dictionary, "free", "wildcard");
        InDictionary("spam|" + dictionary, "cheap watches", "any");
        InDictionary("spam|" + dictionary, "buy cheap pills", "phrase");
        InDictionary("offer|" + dictionary, "Limited\nOffer!", "exact");

        Indexes.Init();

        TextAndIndexes words = Indexes.WordIndex[dictionary];
        // Wildcard entries sit under the reserved key, "any" entries under each of their words,
        // and the exact entry under its text lowercased without the newline and '!'.
        Assert.Equal(new[] { "_AC_RESERVED_WILDCARD_KEY", "cheap", "watches", "limited offer" }, words.Keys);
        Assert.Matches(words["_AC_RESERVED_WILDCARD_KEY"].PhraseMatch[0].RegEx, "F-R-E-E");
        // "buy cheap pills" is filed under its longest word, beside "cheap" of "cheap watches".
        Assert.Equal(new[] { "cheap watches", "buy cheap pills" }, words["cheap"].PhraseMatch.Select(m => m.Text));
        // Both phrases under "cheap" come from a "spam|" dictionary, so the count for that flag is
        // 2.
        Assert.Equal(2, words["cheap"].Flags["spam"]);
        Assert.Equal("offer", words["limited offer"].PhraseMatch[0].DictionaryType);
        // Compared with the exact status text the library sets, spelling included.
        Assert.Equal("Done Lodaing - waiting", Indexes.CurrentActivity);

        InDictionary("offer|" + dictionary, "Act now", "exact");
        Indexes.Reload();
        Assert.True(Indexes.WordIndex[dictionary].ContainsKey("act now"));

        // A type name with no '|' makes the next Reload fail; deleting it in finally keeps later
        // Init or Reload calls from failing too.
        int bad = InDictionary("no flag", "anything", "exact");
        try
        {
            Indexes.Reload();

            Assert.StartsWith("Done Lodaing with err:", Indexes.CurrentActivity);
            // After the failed reload, WordIndex still holds what the previous good load put
            // there.
            Assert.True(Indexes.WordIndex[dictionary].ContainsKey("act now"));
        }
        finally
        {
            Scalar("DELETE FROM PhraseTypes WHERE ID = @p0", bad);
        }
    }

    [Fact]
    public void LoadPhraseReadsThePhraseWithItsLinksAndCategories()
    {
        string football = "Football " + Guid.NewGuid();
        // LinkType makes fresh IDs on every run, which works because Links is keyed by the type's
        // name and not its ID.
        int category = LinkType("WP page category"), synonym = LinkType("synonym");
        int sports = Phrase("Sports"), soccer = Phrase("Soccer"), calcio = Phrase("Calcio"), footballID = Phrase(football);
        Link(footballID, sports, category, 5);
        Link(footballID, soccer, synonym, 3);
        Link(soccer, calcio, synonym, 2);
        Link(soccer, sports, category, 4);

        // Looked up by text with ID 0 here; the call further down passes empty text and an ID
        // instead.
        Indexes.LoadPhrase(football, 0);

        Phrase phrase = Indexes.PhraseIndex[footballID];
        Assert.Equal(football, phrase.Text);
        Assert.Equal(3, phrase.Links["synonym"][soccer]);
        // Only the "WP page category" link becomes a category; the synonym link to Soccer stays in
        // Links only.
        Assert.Equal(new[] { "Sports" }, phrase.PhraseCategories.Keys.Select(p => p.Text));
        Assert.Equal(5, phrase.PhraseCategories.Values.Single());
        // The phrases it links to come with their own links, from the second and third tables.
        Assert.Equal(4, Indexes.PhraseIndex[soccer].PhraseCategories[Indexes.PhraseIndex[sports]]);
        Assert.Equal("Calcio", Indexes.PhraseIndex[calcio].Text);

        // With argument 1, the rows start with the phrase's own links, marked 1, followed by its
        // linked phrases' links, marked 0.
        DataTable links = phrase.GetAllKnowledge(1).Tables["links"];
        Assert.Equal(new[] { "1 WP page category 5 Sports", "1 synonym 3 Soccer", "0 synonym 2 Calcio", "0 WP page category 4 Sports" },
            links.Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray)));

        // A redirect (link type 9) answers with the categories of the phrase it points to.
        Scalar("INSERT INTO LinkTypes VALUES (9, 'redirect') ON CONFLICT DO NOTHING");
        int footy = Phrase("Footy " + Guid.NewGuid());
        Link(footy, footballID, 9, 1);
        // Footy's only link is the redirect, so the expected "Sports" can only come from
        // Football's links.
        Indexes.LoadPhrase("", footy);
        Assert.Equal(new[] { "Sports" }, Indexes.PhraseIndex[footy].PhraseCategories.Keys.Select(p => p.Text));
    }

    [Fact]
    public void ParesReaderReadsTwoPhrasesAndGetOrLoadByIDLoadsWhatTheyLinkTo()
    {
        int category = LinkType("WP page category");
        int red = Phrase("Red " + Guid.NewGuid()), blue = Phrase("Blue"), colours = Phrase("Colours");
        Scalar("INSERT INTO PhraseAttributes VALUES (@p0, 'hex', 'ff0000')", red);
        Scalar("INSERT INTO PhraseAttributes VALUES (@p0, 'hex', '0000ff')", blue);
        Link(red, colours, category, 7);

        Phrase first, second;
        // The connection is opened here so the test can drive the reader itself across both
        // phrases' rows.
        using (SqlConnection connection = new SqlConnection(Lists))
        using (SqlCommand command = new SqlCommand("SELECT * FROM PhraseRows WHERE ID IN (@red, @blue) ORDER BY ID", connection))
        {
            command.Parameters.AddWithValue("@red", red);
            command.Parameters.AddWithValue("@blue", blue);
            connection.Open();
            SqlDataReader reader = command.ExecuteReader();
            reader.Read();
            first = new Phrase(ref reader);
            // The test expects false while Blue's rows still follow, and true once the reader is
            // used up after the second phrase.
            Assert.False(first.ParesReader(ref reader));
            second = new Phrase(ref reader);
            Assert.True(second.ParesReader(ref reader));
        }

        Assert.Equal(red, first.ID);
        Assert.Equal("ff0000", first.Attributes["hex"]);
        Assert.Equal(7, first.Links["WP page category"][colours]);
        Assert.Equal("Blue", second.Text);
        Assert.Equal("0000ff", second.Attributes["hex"]);
        Assert.Empty(second.Links);

        // The linked phrase is not loaded yet: GetOrLoadByID loads it from the database.
        Assert.False(Indexes.PhraseIndex.ContainsKey(colours));
        // GetAllKnowledge is what puts Colours into PhraseIndex, so the ContainsKey check above
        // must come first.
        Assert.Equal("0 WP page category 7 Colours", string.Join(" ", first.GetAllKnowledge(0).Tables["links"].Rows[0].ItemArray));
        Assert.Equal("Colours", Indexes.PhraseIndex[colours].Text);
        Assert.Equal(7, first.PhraseCategories[Indexes.PhraseIndex[colours]]);
    }

    [Fact]
    public void ASelectOfALiteralRunsAsItIs()
    {
        // Runs against the named connection string and returns the value as text.
        Assert.Equal("logged", StatUtil.ExecuteLog("SELECT 'logged'", "lists"));
        Assert.Equal("x", StatUtil.ExecuteScalar("SELECT 'x'"));
    }

    [Fact]
    public void StatUtilRunsParameterizedStatementsAndRaisesSqlErrors()
    {
        // NULL is cast to integer so the column gets a type, and the row still holds DBNull.
        DataTable table = StatUtil.ExecuteDataTable("SELECT @n * 2 AS twice, @s AS text, NULL::integer AS nothing",
            new SqlParameter("@n", 21), new SqlParameter("@s", "it's"));

        Assert.Equal(42, table.Rows[0]["twice"]);
        Assert.Equal("it's", table.Rows[0]["text"]);
        Assert.Equal(DBNull.Value, table.Rows[0]["nothing"]);
        // COUNT(*) comes back as a long, hence 3L.
        Assert.Equal(3L, StatUtil.ExecuteScalar(Lists, "SELECT COUNT(*) FROM (VALUES (1), (2), (3)) v WHERE 1 = @one", new SqlParameter("@one", 1)));
        // A NULL result is returned as "" rather than DBNull.
        Assert.Equal("", StatUtil.ExecuteScalar("SELECT NULL"));
        // Two statements in one batch give one table each.
        Assert.Equal(2, StatUtil.ExecuteDataset("SELECT 1 AS a; SELECT 2 AS b").Tables.Count);
        SqlCommand command = new SqlCommand("SELECT n FROM (VALUES (1), (2), (3)) v (n) WHERE n > @min");
        command.Parameters.AddWithValue("@min", 1);
        // The command has no connection; the method runs it on the named one, and n > 1 leaves 2
        // and 3.
        Assert.Equal(new[] { 2, 3 }, StatUtil.ExecuteDataTableAtDB("lists", command).Rows.Cast<DataRow>().Select(r => (int)r["n"]));
        // The SqlException reaches the caller, and its message names the table.
        Assert.Contains("nosuchtable", Assert.Throws<SqlException>(() => StatUtil.ExecuteScalar("SELECT * FROM nosuchtable")).Message);
    }
}
