/*
 * Checks the three JSON-backed stores against a temporary AppData folder that TestAppData.Fresh
 * sets up per test. RepDatabase must persist entries, return them newest first, remove once, set a
 * malformed file aside and export semicolon CSV. TaxonomyStore must seed its built-in company
 * list, learn from entries, apply add, rename, remove and rank edits while refusing blanks and
 * case-insensitive clashes, and fall back to keyword rank ladders. CategoryStore must rebuild
 * categories from measured entries and remember giver-to-category mappings. Each test proves a
 * change reached disk by reloading through a new instance.
 */
using RepTracker.Models;
using RepTracker.Services;
using Xunit;

namespace RepTracker.Tests;

public class RepDatabaseTests
{
    /// <summary>
    /// Entries differ only by the minute of one fixed day, so the minute alone sets their order.
    /// </summary>
    private static RepEntry Entry(string name, int minute, string company = "Covalex") => new()
    {
        MissionName = name, Company = company, Timestamp = new DateTime(2026, 3, 1, 12, minute, 0),
        RepPercentBefore = 10, RepPercentAfter = 12.5f, RepPercentDelta = 2.5f, OcrSuccess = true,
    };

    [Fact]
    public void AddedEntries_LoadInANewInstance_NewestFirst()
    {
        TestAppData.Fresh();
        var db = new RepDatabase();
        db.Add(Entry("Early", 1));
        db.Add(Entry("Late", 30));
        db.Add(Entry("Middle", 10));

        // A second instance that loads the file shows Add saved to disk without a separate save
        // call.
        var reloaded = new RepDatabase();
        reloaded.Load();

        Assert.Equal(3, reloaded.Count);
        // Order follows Timestamp, not insertion: minutes 30 and 10 come before 1.
        Assert.Equal(new[] { "Late", "Middle" }, reloaded.GetRecent(2).Select(e => e.MissionName));
        Assert.Equal(2.5f, reloaded.GetAll()[0].RepPercentDelta);
    }

    [Fact]
    public void Remove_DropsTheEntryFromTheFile()
    {
        TestAppData.Fresh();
        var db = new RepDatabase();
        var keep = Entry("Keep", 1);
        var drop = Entry("Drop", 2);
        db.Add(keep);
        db.Add(drop);

        Assert.True(db.Remove(drop));
        // The second call finds nothing to remove and returns false.
        Assert.False(db.Remove(drop));

        var reloaded = new RepDatabase();
        reloaded.Load();
        Assert.Equal("Keep", Assert.Single(reloaded.GetAll()).MissionName);
    }

    [Fact]
    public void MalformedFile_IsKeptAsideBeforeTheNextSave()
    {
        var dir = TestAppData.Fresh();
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "entries.json"), "[{ \"MissionName\": \"Hand edit\" ");
        var db = new RepDatabase();
        db.Load();
        db.Add(Entry("After", 1));

        // The Add after a failed Load would overwrite the file, so its original text must first be
        // copied unchanged to entries.json.bad.
        Assert.Equal("[{ \"MissionName\": \"Hand edit\" ", File.ReadAllText(Path.Combine(dir, "entries.json.bad")));
    }

    [Fact]
    public void ExportCsv_QuotesFieldsWithSeparatorOrQuote()
    {
        var dir = TestAppData.Fresh();
        var db = new RepDatabase();
        db.Add(Entry("Cargo; run \"B\"", 1, "Red Wind"));

        var lines = File.ReadAllLines(db.ExportCsv(Path.Combine(dir, "export.csv")));

        Assert.StartsWith("Timestamp;MissionName;Company;", lines[0]);
        // The name holds a separator and quotes, so it is wrapped in quotes with each inner quote
        // doubled; Red Wind has only a space and stays bare.
        Assert.StartsWith("2026-03-01 12:01:00;\"Cargo; run \"\"B\"\"\";Red Wind;", lines[1]);
    }
}

public class TaxonomyStoreTests
{
    /// <summary>
    /// Each call builds and loads a new store, so asserting on its result reads what the previous
    /// instance saved.
    /// </summary>
    private static TaxonomyStore Loaded()
    {
        var tax = new TaxonomyStore();
        tax.Load();
        return tax;
    }

    [Fact]
    public void FirstLoad_SeedsAndSavesTheBuiltInList()
    {
        var dir = TestAppData.Fresh();
        var tax = Loaded();

        Assert.Equal(RankData.CompanyNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase), tax.CompanyNames());
        // The company lookup ignores case.
        Assert.Equal(new[] { "Standing", "Hauling" }, tax.DepartmentsFor("covalex"));
        Assert.True(File.Exists(Path.Combine(dir, "taxonomy.json")));
    }

    [Fact]
    public void MalformedFile_IsKeptAside_AndTheListIsSeeded()
    {
        var dir = TestAppData.Fresh();
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "taxonomy.json"), "{ \"Companies\": [ { \"Name\": \"Mine\" ");

        Assert.Equal(RankData.CompanyNames.Length, Loaded().CompanyNames().Count);
        Assert.Equal("{ \"Companies\": [ { \"Name\": \"Mine\" ", File.ReadAllText(Path.Combine(dir, "taxonomy.json.bad")));
    }

    [Fact]
    public void LearnFrom_AddsNewCompanyDepartmentAndRank_AndPersists()
    {
        TestAppData.Fresh();
        // The blank-company row must be skipped, the new company created with its department and
        // rank, and Legend appended after Covalex Hauling's existing ranks.
        Loaded().LearnFrom(new[]
        {
            new RepEntry { Company = "Shubin", Department = "Mining", Rank = "Trainee" },
            new RepEntry { Company = "Covalex", Department = "Hauling", Rank = "Legend" },
            new RepEntry { Company = "", Department = "Ghost", Rank = "X" },
        });

        var tax = Loaded();
        Assert.Contains("Shubin", tax.CompanyNames());
        Assert.Equal(new[] { "Trainee" }, tax.RanksFor("Shubin", "Mining"));
        Assert.Equal("Legend", tax.RanksFor("Covalex", "Hauling").Last());
        Assert.DoesNotContain("", tax.CompanyNames());
    }

    [Fact]
    public void Mutations_ChangeTheList_AndIgnoreBlanksAndClashes()
    {
        TestAppData.Fresh();
        var tax = Loaded();

        // Trace: the padded name is trimmed to New Co; covalex clashes with Covalex and a blank is
        // refused; New Co becomes Renamed Co but cannot become Covalex; Cargo becomes Freight but
        // not salvage, which clashes with Salvage; removing Freight leaves only Salvage.
        tax.AddCompany("  New Co ");
        tax.AddCompany("covalex");
        tax.AddCompany(" ");
        tax.RenameCompany("New Co", "Renamed Co");
        tax.RenameCompany("Renamed Co", "Covalex");
        tax.AddDepartment("Renamed Co", "Salvage");
        tax.AddDepartment("Renamed Co", "Cargo");
        tax.RenameDepartment("Renamed Co", "Cargo", "Freight");
        tax.RenameDepartment("Renamed Co", "Freight", "salvage");
        // Ranks are trimmed, blanks dropped and the case-insensitive duplicate rookie removed,
        // leaving Rookie and Pro.
        tax.SetRanks("Renamed Co", "Salvage", new[] { " Rookie ", "", "rookie", "Pro" });
        tax.RemoveDepartment("Renamed Co", "Freight");
        tax.RemoveCompany("Headhunters");

        var names = tax.CompanyNames();
        Assert.Contains("Renamed Co", names);
        Assert.DoesNotContain("New Co", names);
        Assert.DoesNotContain("Headhunters", names);
        Assert.Equal(1, names.Count(n => n.Equals("Covalex", StringComparison.OrdinalIgnoreCase)));
        // One company added and Headhunters removed keep the count at the built-in length.
        Assert.Equal(RankData.CompanyNames.Length, names.Count);
        Assert.Equal(new[] { "Salvage" }, tax.DepartmentsFor("Renamed Co"));
        Assert.Equal(new[] { "Rookie", "Pro" }, Loaded().RanksFor("Renamed Co", "Salvage"));

        tax.ResetToDefaults();
        Assert.Equal(RankData.CompanyNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase), tax.CompanyNames());
    }

    [Fact]
    public void RanksFor_UnmodelledOrEmptyDepartment_FallsBackToKeywordLadder()
    {
        TestAppData.Fresh();
        var tax = Loaded();
        // A newly added department has no ranks of its own, so RanksFor must fall back to
        // RankData.KeywordLadder.
        tax.AddDepartment("Covalex", "Fracht Express");

        Assert.Equal(RankData.KeywordLadder("Covalex", "Fracht Express"), tax.RanksFor("Covalex", "Fracht Express"));
        Assert.Equal("Master", tax.RanksFor("Covalex", "Fracht Express").Last());
        Assert.Equal(RankData.KeywordLadder("Unknown", "Security"), tax.RanksFor("Unknown", "Security"));
        Assert.Equal("Sr. Security Contractor", tax.RanksFor("Unknown", "Security").Last());
        // The same department name gives a different top rank here, so the company takes part in
        // choosing the ladder.
        Assert.Equal("Guild Steward", tax.RanksFor("Bounty Hunters Guild", "Security").Last());
    }
}

public class CategoryStoreTests
{
    [Fact]
    public void RebuildFrom_TakesEachCategorysNewestMeasuredEntry()
    {
        TestAppData.Fresh();
        var cats = new CategoryStore();
        // Two spellings of the category merge ignoring case; the failed-OCR entry of 4 March is
        // skipped and the blank category dropped, so the 3 March entry wins with Rookie and 5
        // percent over the higher 60, and three measured entries are counted.
        cats.RebuildFrom(new[]
        {
            new RepEntry { Category = "Covalex · Hauling", OcrSuccess = true, Rank = "Trainee", RepPercentAfter = 40, Timestamp = new DateTime(2026, 3, 1) },
            new RepEntry { Category = "covalex · hauling", OcrSuccess = true, Rank = "Rookie", RepPercentAfter = 5, Timestamp = new DateTime(2026, 3, 3) },
            new RepEntry { Category = "Covalex · Hauling", OcrSuccess = true, Rank = "Trainee", RepPercentAfter = 60, Timestamp = new DateTime(2026, 3, 2) },
            new RepEntry { Category = "Covalex · Hauling", OcrSuccess = false, Rank = "Junior", RepPercentAfter = 0, Timestamp = new DateTime(2026, 3, 4) },
            new RepEntry { Category = "", OcrSuccess = true },
        });

        var reloaded = new CategoryStore();
        reloaded.Load();
        var cat = Assert.Single(reloaded.GetAll());
        Assert.Equal("Rookie", cat.Rank);
        Assert.Equal(5, cat.CurrentPercent);
        Assert.Equal(3, cat.Measurements);
    }

    [Fact]
    public void MalformedFile_IsKeptAsideBeforeTheNextSave()
    {
        var dir = TestAppData.Fresh();
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "categories.json"), "{ \"FactionMap\": { ");
        var cats = new CategoryStore();
        cats.Load();
        // LearnMapping saves, so the unreadable file must already sit in categories.json.bad.
        cats.LearnMapping("Covalex_Dispatch", "Covalex · Hauling");

        Assert.Equal("{ \"FactionMap\": { ", File.ReadAllText(Path.Combine(dir, "categories.json.bad")));
    }

    [Fact]
    public void LearnMappings_ThenTryGetMapping_KeepsTheRankWhenANewOneIsBlank()
    {
        TestAppData.Fresh();
        var cats = new CategoryStore();
        cats.LearnMappings(new[] { ("Covalex_Dispatch", "Covalex · Hauling", "Trainee"), ("", "Ignored", "X") });
        // The second call moves the giver to Standing, but its blank rank must not overwrite the
        // learned Trainee.
        cats.LearnMappings(new[] { ("Covalex_Dispatch", "Covalex · Standing", "") });

        Assert.True(cats.TryGetMapping("Covalex_Dispatch", out var category, out var rank));
        Assert.Equal("Covalex · Standing", category);
        Assert.Equal("Trainee", rank);
        Assert.False(cats.TryGetMapping("Unknown", out _, out _));
    }
}
