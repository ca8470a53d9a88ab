/*
 * Resolves a company and department pair to an ordered rank ladder, with index 0 as the lowest
 * rank. Seed lists the known companies, and each of their departments points at one of five shared
 * ladder arrays. CompanyNames and DepartmentsFor read names from Seed, and RanksFor matches
 * against it case-insensitively after trimming. Any pair that Seed does not list falls through to
 * KeywordLadder, so RanksFor returns a non-null ladder for any input.
 */
namespace RepTracker.Services;

/// <summary>
///     Reputation ladders for known companies. Each company has ONE ladder per
///     department, in company order (index 0 = lowest).
///
///     These seed the dropdowns; anything NOT listed falls back to a keyword match
///     (Bounty Hunters Guild, Battaglia, Hauling, Security, otherwise Standing).
/// </summary>
public static class RankData
{
    /// <summary>
    /// Shorthand so each Seed row stays on one line; the ranks array is stored as given, so every
    /// department using a ladder shares that same array instance.
    /// </summary>
    private static SeedDept D(string name, string[] ranks) => new(name, ranks);

    /// <summary>
    /// Builds a new array on each read, in Seed order.
    /// </summary>
    public static string[] CompanyNames => Seed.Select(c => c.Name).ToArray();

    public static string[] DepartmentsFor(string company)
    {
        // Null becomes empty and surrounding spaces are dropped, so " covalex " matches Covalex;
        // an unknown company yields an empty array, never null.
        var c = (company ?? "").Trim();
        var hit = Seed.FirstOrDefault(x => x.Name.Equals(c, StringComparison.OrdinalIgnoreCase));
        return hit?.Departments.Select(d => d.Name).ToArray() ?? Array.Empty<string>();
    }

    /// <summary>
    /// Falls back when either the company or its department is missing from Seed: ("Covalex",
    /// "hauling") returns the Hauling ladder, while ("Unknown Co", "Bounty Hunting") reaches
    /// KeywordLadder and gets Bounty.
    /// </summary>
    public static string[] RanksFor(string company, string department)
    {
        var co = (company ?? "").Trim();
        var de = (department ?? "").Trim();
        var comp = Seed.FirstOrDefault(x => x.Name.Equals(co, StringComparison.OrdinalIgnoreCase));
        if (comp != null)
        {
            var dept = comp.Departments.FirstOrDefault(d =>
                d.Name.Equals(de, StringComparison.OrdinalIgnoreCase));
            if (dept != null) return dept.Ranks;
        }
        return KeywordLadder(co, de);
    }

    /// <summary>
    /// Checks run in order and the first hit wins, so company "Bounty X" with department "Security"
    /// gets Bounty, not Security. Matching is a lower-case substring search, so no trimming is
    /// needed, and "fracht" also maps to Hauling.
    /// </summary>
    public static string[] KeywordLadder(string company, string department)
    {
        var c = (company ?? "").ToLowerInvariant();
        var d = (department ?? "").ToLowerInvariant();
        if (c.Contains("bounty") || d.Contains("bounty")) return Bounty;
        if (c.Contains("battaglia")) return Battaglia;
        if (d.Contains("hauling") || d.Contains("fracht")) return Hauling;
        if (d.Contains("security") || d.Contains("defense") || d.Contains("mercenary")) return Security;
        // Null or empty inputs also land here.
        return Standing; // most companies
    }

    // ----------------------------------------------------------------- ladders --
    private static readonly string[] Standing = { "Neutral", "Jr. Contractor", "Contractor", "Sr. Contractor" };
    /// <summary>
    /// Static fields initialize in text order, so these arrays must stay above Seed; otherwise D
    /// would store null ladders.
    /// </summary>
    private static readonly string[] Hauling = { "Not Eligible", "Trainee", "Rookie", "Junior", "Senior", "Master" };
    private static readonly string[] Security = { "Not Eligible", "Applicant", "Security Trainee", "Jr. Security Contractor", "Security Contractor", "Sr. Security Contractor" };
    private static readonly string[] Bounty = { "Not Eligible", "Applicant", "Probationary Guild Member", "Junior Guild Member", "Guild Member", "Senior Guild Member", "Veteran Guild Member", "Guild Steward" };
    private static readonly string[] Battaglia = { "Neutral", "Prospective Associate", "Associate", "Trusted Associate", "Prestige 1", "Prestige 2" };

    /// <summary>company → department →ladder, index 0 = lowest.</summary>
    public static readonly SeedCompany[] Seed =
    {
        new("Bounty Hunters Guild", new[] { D("Bounty Hunting", Bounty) }),
        new("Citizens for Prosperity", new[] { D("Standing", Standing), D("Security", Security) }),
        new("Covalex", new[] { D("Standing", Standing), D("Hauling", Hauling) }),
        new("Dead Saints", new[] { D("Standing", Standing), D("Hauling", Hauling) }),
        new("Foxwell Enforcement", new[] { D("Standing", Standing), D("Security", Security) }),
        new("Hockrow Agency", new[] { D("Standing", Standing), D("Security", Security) }),
        new("Intersec Defense Solutions", new[] { D("Standing", Standing), D("Security", Security) }),
        new("Northrock Service Group", new[] { D("Standing", Standing), D("Security", Security) }),
        new("Eckhart Security", new[] { D("Standing", Standing), D("Security", Security) }),
        new("Recco Battaglia", new[] { D("Standing", Battaglia) }),
        new("Red Wind Linehaul", new[] { D("Standing", Standing), D("Hauling", Hauling) }),
        new("Ling Family Hauling", new[] { D("Standing", Standing), D("Hauling", Hauling) }),
        new("Headhunters", new[] { D("Standing", Standing) }),
        new("Frontier Fighters", new[] { D("Standing", Standing) }),
    };

    /// <summary>
    /// One department's ladder; Ranks is the shared ladder array itself.
    /// </summary>
    public sealed class SeedDept
    {
        public string Name { get; }
        public string[] Ranks { get; }
        public SeedDept(string name, string[] ranks) { Name = name; Ranks = ranks; }
    }

    public sealed class SeedCompany
    {
        public string Name { get; }
        public SeedDept[] Departments { get; }
        public SeedCompany(string name, SeedDept[] departments) { Name = name; Departments = departments; }
    }
}
