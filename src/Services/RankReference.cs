namespace RepTracker.Services;

/// <summary>
///     Rank → XP thresholds, used as the denominator for a progress percent.
///     Keyed by rank NAME so it works for any company that uses the same names.
/// </summary>
public static class RankReference
{
    /// <summary>
    /// Case-insensitive so rank text typed or read in another casing still matches; ranks absent
    /// here make TryGetXp fail and give no progress window.
    /// </summary>
    private static readonly Dictionary<string, int> Xp =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Neutral"] = 0, ["Not Eligible"] = 0, ["Applicant"] = 0,
            ["Jr. Contractor"] = 800, ["Contractor"] = 2200, ["Sr. Contractor"] = 5800,
            ["Jr. Security Contractor"] = 5000, ["Security Contractor"] = 30000, ["Sr. Security Contractor"] = 120000,
            ["Associate"] = 2400, ["Trusted Associate"] = 6000,
        };

    public static bool TryGetXp(string rank, out int xp)
    {
        xp = 0;
        // Trimmed before lookup, so " Contractor " resolves like "Contractor".
        return !string.IsNullOrWhiteSpace(rank) && Xp.TryGetValue(rank.Trim(), out xp);
    }

    /// <summary>Window for the rank the player currently holds inside a ladder.</summary>
    public static bool TryGetWindow(IReadOnlyList<string> ladder, string rank, out int startXp, out int nextXp)
    {
        startXp = 0; nextXp = 0;
        if (ladder == null || string.IsNullOrWhiteSpace(rank)) return false;
        // The held rank itself must have a threshold, otherwise there is no window start.
        if (!TryGetXp(rank, out startXp)) return false;
        int idx = -1;
        for (int i = 0; i < ladder.Count; i++)
        {
            if (string.Equals(ladder[i], rank, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
        }
        // Rank text not on this ladder gives no window even if it has a threshold.
        if (idx < 0) return false;
        for (int i = idx + 1; i < ladder.Count; i++)
        {
            // Skips later ranks with no threshold or an equal one. For Hauling every rank lacks
            // one, so the window fails; for Standing at "Contractor" (2200) the next is "Sr.
            // Contractor", giving 2200 to 5800.
            if (TryGetXp(ladder[i], out int xp) && xp > startXp) { nextXp = xp; return true; }
        }
        return false; // already at the top of the ladder
    }
}
