using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using ZalvoVel;
using ZalvoVel.Logging;
using ZalvoVel.RulesHandling;

// Needs MONO_IOMAP=all, so that the backslashes of Logger's paths become folders.
public class LoggerTests
{
    [Fact]
    public void ASessionsValidationsAreFiledInOneRowAndItsOwnFile()
    {
        // Logger keeps a file a minute: start early in a minute so that the lines share one.
        if (DateTime.Now.Second >= 55) Thread.Sleep((61 - DateTime.Now.Second) * 1000);
        string session = "session-" + Guid.NewGuid().ToString("N"), unfiled = session + "-unfiled";
        AnalysisResult blocked = RulesSetTests.Validate("contact", "message", "textarea", "Hello, call 555-1234");
        blocked.TrustScore = 70;
        blocked.CommercialIntent = 5;
        Logger.LoadConstantData();
        try
        {
            Logger.LogValidationPageInit(session, 3, "", "lists", 1, 2, "contact", "127.0.0.1", null);
            Logger.LogValidationBlocked(session, 3, "call\t555-1234", "lists", 1, 2, "contact", "127.0.0.1", blocked);
            Logger.LogSumbitionApprooval(session, 3, "Hello, call me", "lists", 1, 2, "contact", "127.0.0.1", null);
            // A session whose row can't be filed (no such connection string) keeps its lines in its own file.
            Logger.LogValidationPageInit(unfiled, 3, "", "missing", 1, 2, "contact", "127.0.0.1", null);
        }
        finally
        {
            Logger.SaveConstantData();
        }

        DataRow row = Assert.Single(StatUtil.ExecuteDataTable("SELECT * FROM Logs WHERE SessionID = @s", new SqlParameter("@s", session)).Rows.Cast<DataRow>());
        Assert.Equal("contact", row["Page"]);
        Assert.Equal("test-machine", row["MachineURI"]);
        Assert.Equal("submition aprooved", row["BestState"]);
        Assert.Equal("validation blocked", row["WorstState"]);
        Assert.Equal("aprooved", row["SubmitionResult"]);
        Assert.Equal(1, row["PassedCount"]);
        Assert.Equal(2, row["FailedCount"]);
        Assert.Equal("Hello, call me", row["Text"]);
        Assert.IsType<DateTime>(row["FirstTime"]);
        // The best trust and the highest commercial intent of the session's lines, not its last line's.
        Assert.Equal(70, row["BestTrust"]);
        Assert.Equal(5, row["HighestCommercialIntent"]);
        string path = (string)row["Path"];
        Assert.EndsWith("\\" + session + ".txt", path);

        string json = Logger.GetSessionLog(path, "7");
        Assert.StartsWith("\"SessionLog\":[{\"ind\":\"7\",\"TimeStamp\":\"", json);
        Assert.Equal(3, Regex.Matches(json, "\"SessionKey\":\"" + session + "\"").Count);
        Assert.Contains("\"State\":\"validation blocked\",\"ConnectionStringName\":\"lists\",\"OwnerID\":\"1\",\"DomainID\":\"2\",\"Page\":\"contact\",\"Data\":\"call\\\\t555-1234\",\"IP\":\"127.0.0.1\",\"Quality\":\"-1\",\"Summary\":\"MaskPhone\"", json);
        Assert.EndsWith("\"CommentSpam\":\"0\"}]", json);
        Assert.Contains("\"SessionKey\":\"" + unfiled + "\"", Logger.GetSessionLog(path.Replace(session, unfiled), "1"));

        // The same session and page again: the stored path comes back, to append to.
        Assert.Equal(path, StatUtil.ExecuteLog("sp_Logs_Insert '1','2','contact','m','\\other.txt','" + session +
            "','3','a','b','c','0','0','2026-01-01 00:00:00','2026-01-01 00:00:00','t','0','d','ip','0','0','0','0','0','0','0','0'", "lists"));
    }
}
