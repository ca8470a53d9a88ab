using System.Drawing;

namespace RepTracker.Services;

/// <summary>
///     Passive read of the mission-board "REPUTATION" panel: company name comes
///     from the big header line (matched against the player's existing company
///     list), department from the tab caption.
///
///     Company names are never discovered generically; only known names count.
/// </summary>
public sealed class ReputationScan
{
    /// <summary>
    /// Both stay empty when nothing is recognised; callers must treat empty as unknown.
    /// </summary>
    public string Company { get; private set; } = "";
    public string Department { get; private set; } = "";

    // Department captions seen on the board, mapped to ladder departments.
    private static readonly (string k, string v)[] DeptMap =
    {
        ("ANSEHEN", "Standing"),
        ("KOPFGELDJAGD", "Bounty Hunting"),
        ("SECURITY", "Security"),
        ("SICHERHEIT", "Security"),
        ("FRACHTTRANSPORT", "Hauling"), ("FRACHT", "Hauling"),
        ("LIEFERUNG", "Standing"), ("BESCHAFFUNG", "Standing"), ("VERWERTUNG", "Standing"),
    };

    public static ReputationScan From(List<(string text, Rectangle box)> words,
        IEnumerable<string> knownCompanies)
    {
        var r = new ReputationScan();
        if (words == null || words.Count == 0) return r;

        // head region: tall words in the upper right area
        var big = words.Where(w => w.box.Height >= 32 && w.box.Y < 900 && w.box.X > 1200)
            .OrderBy(w => w.box.Y).ThenBy(w => w.box.X).ToList();

        // (a) join words on the same line, then score that line
        //     against every known company
        string best = ""; int bestScore = 0;
        for (int i = 0; i < big.Count; i++)
        {
            // Words within 30 px vertically count as one line, so a line is rebuilt once per word
            // in it; scoring repeats harmlessly.
            var line = string.Join(" ", big.Where(w => Math.Abs(w.box.Y - big[i].box.Y) < 30)
                .OrderBy(w => w.box.X).Select(w => Clean(w.text))).Trim();
            foreach (var k in knownCompanies)
            {
                int s = TokenScore(line, k);
                // Strictly greater keeps the first company reaching the top score, so ties go to
                // the earlier known name.
                if (s > bestScore) { bestScore = s; best = k; }
            }
        }
        // One matching word is enough, so a company sharing a single word with the header can win.
        if (bestScore >= 1) r.Company = best; // possibly partial

        // (b) department from tab caption words anywhere
        foreach (var (text, box) in words)
        {
            var up = Clean(text).ToUpperInvariant();
            foreach (var (k, v) in DeptMap)
            {
                // Exact match needs 5+ letters; partial containment needs 6+, so short OCR
                // fragments don't map. First DeptMap hit wins, so "FRACHTTRANSPORT" is tested
                // before "FRACHT".
                if (up.Length >= 5 && (up == k || (up.Length >= 6 && (k.Contains(up) || up.Contains(k)))))
                { r.Department = v; break; }
            }
            // Only the first word that maps sets the department.
            if (r.Department.Length > 0) break;
        }
        return r;
    }

    /// <summary>
    /// Drops punctuation OCR tends to add, keeping letters, digits, spaces and hyphens.
    /// </summary>
    private static string Clean(string s) => new string((s ?? "").Where(ch =>
        char.IsLetterOrDigit(ch) || ch == ' ' || ch == '-').ToArray()).Trim();

    /// <summary>How many of the company's words (3+ letters) show up in the OCR line.</summary>
    private static int TokenScore(string ocrLine, string company)
    {
        var up = ocrLine.ToUpperInvariant();
        int s = 0;
        foreach (var w in company.ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (w.Length >= 3 && up.Contains(w)) s++;
        return s;
    }
}
