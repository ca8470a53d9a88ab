using System.Drawing;
using RepTracker.Services;
using Xunit;

namespace RepTracker.Tests;

public class GameRepDataTests
{
    [Fact]
    public void LoadAsync_ReadsRewardsByTitleAndTheLadderInXpOrder()
    {
        TestAppData.Fresh();
        // global.ini is looked up under data\Localization\<language> in the log's folder.
        var live = Directory.CreateTempSubdirectory("LIVE-").FullName;
        var loc = Directory.CreateDirectory(Path.Combine(live, "data", "Localization", "german_(germany)")).FullName;
        // M1's "1.250 XP" reads as 1250, and its title is found without the tagged prefix, the
        // colon, case or outer spaces. M2 has no reward and is not counted. Trainee appears at 500
        // and 800; the ladder keeps 800 and sorts by XP.
        File.WriteAllLines(Path.Combine(loc, "global.ini"), new[]
        {
            "Task_Cov_M1_title=<EM4>Neu</EM4> Frachtlieferung:",
            "Task_Cov_M1_desc=Bring die Fracht.\\nZu erwartende Rufpunkte: 1.250 XP",
            "Task_Cov_M2_title=Ohne Belohnung",
            "Task_Cov_M2_desc=Nichts",
            "Rep_Task_desc=Reputation: Junior (12.000 XP) und Reputation: Trainee (500 XP)",
            "Rep_Other_desc=Reputation: Trainee (800 XP)",
        });
        var data = new GameRepData();

        data.LoadAsync(Path.Combine(live, "Game.log"));

        // LoadAsync returns before loading finishes.
        Assert.True(TestAppData.WaitFor(() => data.Loaded));
        Assert.Equal(1, data.MissionCount);
        Assert.True(data.TryGetMissionPoints(" frachtlieferung ", out var points));
        Assert.Equal(1250, points);
        Assert.False(data.TryGetMissionPoints("Ohne Belohnung", out _));
        Assert.Equal(new[] { ("Trainee", 800), ("Junior", 12000) }, data.Ladder().Select(s => (s.Rank, s.Xp)));
    }
}

public class RankReferenceTests
{
    [Fact]
    public void TryGetWindow_GivesHeldRankToNextThreshold()
    {
        // The window runs from the held rank's threshold to the next rank's.
        Assert.True(RankReference.TryGetWindow(RankData.RanksFor("Covalex", "Standing"), "Contractor", out var start, out var next));
        Assert.Equal((2200, 5800), (start, next));
        Assert.True(RankReference.TryGetWindow(RankData.RanksFor("Foxwell Enforcement", "Security"), "Applicant", out start, out next));
        Assert.Equal((0, 5000), (start, next));
    }

    [Fact]
    public void TryGetWindow_FailsAtTheTop_OffTheLadder_OrWithoutThresholds()
    {
        // False for the top rank, a rank not on the ladder, a department without thresholds and an
        // empty rank.
        var standing = RankData.RanksFor("Covalex", "Standing");
        Assert.False(RankReference.TryGetWindow(standing, "Sr. Contractor", out _, out _));
        Assert.False(RankReference.TryGetWindow(standing, "Associate", out _, out _));
        Assert.False(RankReference.TryGetWindow(RankData.RanksFor("Covalex", "Hauling"), "Not Eligible", out _, out _));
        Assert.False(RankReference.TryGetWindow(standing, "", out _, out _));
    }
}

public class ReputationScanTests
{
    private static (string, Rectangle) Word(string text, int x, int y, int height = 40) => (text, new Rectangle(x, y, 100, height));

    [Fact]
    public void From_TakesCompanyFromHeaderWords_AndDepartmentFromTabCaption()
    {
        var words = new List<(string, Rectangle)>
        {
            // Covalex is also a known name but in smaller text. The larger header words, joined
            // and without the trailing dot, give the company. The tab caption ANSEHEN gives
            // Standing.
            Word("Covalex", 2000, 150, height: 20),
            Word("RED", 1300, 200), Word("WIND", 1420, 210), Word("LINEHAUL.", 1540, 205),
            Word("ANSEHEN", 300, 400, height: 14),
            Word("FRACHTTRANSPORT", 500, 400, height: 14),
        };

        var scan = ReputationScan.From(words, new[] { "Covalex", "Red Wind Linehaul", "Ling Family Hauling" });

        Assert.Equal("Red Wind Linehaul", scan.Company);
        Assert.Equal("Standing", scan.Department);
    }

    [Fact]
    public void From_UnknownHeaderAndShortFragments_StayEmpty()
    {
        // SHUBIN is not a known company, and FRA and SECUR are fragments that match no caption.
        var scan = ReputationScan.From(
            new List<(string, Rectangle)> { Word("SHUBIN", 1300, 200), Word("FRA", 300, 400), Word("SECUR", 400, 400) },
            new[] { "Covalex" });

        Assert.Equal("", scan.Company);
        Assert.Equal("", scan.Department);
    }
}
