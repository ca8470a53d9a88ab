/*
 * Loads mission rewards and a rank ladder from a game localization file on a worker thread, then
 * serves lookups under a lock. LoadAsync runs LoadBlocking, which finds a marked global.ini under
 * the log's folder. It tries a JSON cache tied to that ini's path and last-write ticks; otherwise
 * it parses the ini and writes the cache. Parse joins title and description entries through a
 * shared key prefix and keeps the highest XP seen per rank name. Both collections are replaced
 * whole inside the lock, so a reader sees either the old set or the new one.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RepTracker.Services;

/// <summary>
/// Reads the official mission reward list from the game's global.ini
/// ("Zu erwartende Rufpunkte: N XP") and the rank ladder from the reputation tasks
/// ("Reputation: Rank (N XP)").
///
/// Missions are keyed by their title, so the reward can be looked up by mission
/// name without a hand-made table. The rank ladder provides rank names ordered by XP.
/// </summary>
public sealed class GameRepData
{
    public readonly record struct RankStep(string Rank, int Xp);

    /// <summary>
    /// Guards _missionPoints, _ladder and Loaded; loaders assign new collections instead of editing
    /// the existing ones.
    /// </summary>
    private readonly object _lock = new();
    private Dictionary<string, int> _missionPoints = new(StringComparer.OrdinalIgnoreCase);
    private List<RankStep> _ladder = new(); // ordered by Xp ascending

    private readonly Action<string>? _log;
    private readonly string _cacheFile;

    public bool Loaded { get; private set; }

    public GameRepData(Action<string>? log = null)
    {
        _log = log;
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var dir = Path.Combine(appData, "SCOverlay", "RepTracker");
        _cacheFile = Path.Combine(dir, "gamedata.json");
    }

    /// <summary>Number of parsed missions (0 while empty).</summary>
    public int MissionCount { get { lock (_lock) return _missionPoints.Count; } }

    /// <summary>Official reward for a mission, matched by its exact name.</summary>
    public bool TryGetMissionPoints(string missionName, out int points)
    {
        points = 0;
        if (string.IsNullOrWhiteSpace(missionName)) return false;
        // The key is trimmed, and the map's comparer ignores case, so " Kurier " finds "kurier".
        lock (_lock) return _missionPoints.TryGetValue(missionName.Trim(), out points);
    }

    /// <summary>The rank ladder, ordered by Xp ascending.</summary>
    public List<RankStep> Ladder()
    {
        // Returns a copy, so callers can enumerate or change it without holding the lock.
        lock (_lock) return _ladder.ToList();
    }

    /// <summary>
    /// Returns at once; failures are only logged. Loaded stays false when no matching ini is found
    /// or when parsing throws.
    /// </summary>
    public void LoadAsync(string logPath)
    {
        Task.Run(() =>
        {
            try { LoadBlocking(logPath); }
            catch (Exception ex) { _log?.Invoke($"[RepTracker] Failed to load game rep data: {ex.Message}"); }
        });
    }

    private void LoadBlocking(string logPath)
    {
        var ini = FindIni(logPath);
        if (ini == null) { _log?.Invoke("[RepTracker] No global.ini with reputation XP data found (SC German?)."); return; }
        // The write time becomes part of the cache key, so any rewrite of the ini forces a fresh
        // parse.
        var ticks = new FileInfo(ini).LastWriteTimeUtc.Ticks;

        // A cache holding zero missions counts as a miss and falls through to parsing, even though
        // TryLoadCache has already published it.
        if (TryLoadCache(ini, ticks))
        { _log?.Invoke($"[RepTracker] Game rep data from cache: {MissionCount} missions, {_ladder.Count} ranks."); return; }

        var (missions, ladder) = Parse(ini);
        lock (_lock)
        {
            _missionPoints = missions;
            _ladder = ladder;
            Loaded = true;
        }
        // Runs after the new data is published, so a failed save only costs a reparse on the next
        // load.
        SaveCache(ini, ticks, missions, ladder);
        _log?.Invoke($"[RepTracker] Parsed game rep data: {missions.Count} missions, {ladder.Count} ranks (from {Path.GetFileName(ini)}).");
    }

    /// <summary>Prefer the German localization.</summary>
    private string? FindIni(string logPath)
    {
        try
        {
            // Searches <log folder>/data/Localization/<language>/global.ini.
            var gameRoot = Path.GetDirectoryName(logPath);
            if (string.IsNullOrEmpty(gameRoot)) return null;
            var loc = Path.Combine(gameRoot, "data", "Localization");
            if (!Directory.Exists(loc)) return null;

            var candidates = new List<string>();
            // Adding the German file first makes it the first candidate checked; the Contains test
            // keeps it from being added twice.
            var german = Path.Combine(loc, "german_(germany)", "global.ini");
            if (File.Exists(german)) candidates.Add(german);
            foreach (var dir in Directory.GetDirectories(loc))
            {
                var ini = Path.Combine(dir, "global.ini");
                if (File.Exists(ini) && !candidates.Contains(ini)) candidates.Add(ini);
            }
            // The first candidate that holds the German reward marker wins; an exception anywhere
            // in the search yields null.
            foreach (var ini in candidates)
                if (FileContains(ini, "Zu erwartende Rufpunkte")) return ini;
        }
        catch (Exception ex) { _log?.Invoke("[RepTracker] global.ini search failed: " + ex.Message); }
        return null;
    }

    private static bool FileContains(string path, string needle)
    {
        try
        {
            using var sr = new StreamReader(path, Encoding.UTF8);
            // Reads in chunks of 1 << 20 = 1,048,576 chars. After four chunks, read is 4,194,304,
            // which exceeds 4,000,000, so the scan stops at four full chunks.
            var buf = new char[1 << 20];
            int n, read = 0;
            while ((n = sr.Read(buf, 0, buf.Length)) > 0)
            {
                if (new string(buf, 0, n).Contains(needle)) return true;
                read += n;
                if (read > 4_000_000) break;
            }
        }
        catch { /* ignore */ }
        return false;
    }

    /// <summary>
    /// Removes emphasized segments together with their text; TagRx then strips any tags left over.
    /// </summary>
    private static readonly Regex EmRx = new(@"<EM\d*>.*?</EM\d*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TagRx = new(@"<[^>]*>", RegexOptions.Compiled);
    private static readonly Regex SpaceRx = new(@"\s{2,}", RegexOptions.Compiled);
    private static readonly Regex RufRx = new(@"Zu erwartende Rufpunkte:\s*(?<p>[0-9.]+)\s*XP", RegexOptions.Compiled);
    private static readonly Regex RankRx = new(@"Reputation:\s*(?<r>[\p{L} .\-]+?)\s*\((?<xp>[0-9.]+)\s*XP\)", RegexOptions.Compiled);

    private static string Clean(string s)
    {
        s = EmRx.Replace(s, "");
        s = TagRx.Replace(s, "");
        s = SpaceRx.Replace(s, " ").Trim();
        // Example: "<EM4>Neu</EM4> Auftrag:  Kurier:" becomes " Auftrag:  Kurier:", then "Auftrag:
        // Kurier:", and finally "Auftrag: Kurier".
        return s.TrimEnd(':').Trim();
    }

    /// <summary>
    /// Dots are dropped as thousands separators, so "1.500" gives 1500; text that cannot be parsed
    /// gives 0.
    /// </summary>
    private static int ParseXp(string s) => int.TryParse(s.Replace(".", "").Replace(" ", ""), out var v) ? v : 0;

    /// <summary>Key prefix shared by the _desc/_title pair (e.g. Task_DE_PAM_M1).</summary>
    private static string PrefixOf(string key)
    {
        // Cuts everything after a comma first, so "Task_DE_PAM_M1_desc,P" gives "Task_DE_PAM_M1".
        // The search is case-insensitive, but the slice keeps the original casing, and the prefix
        // maps compare ordinally.
        var comma = key.IndexOf(',');
        if (comma >= 0) key = key[..comma];
        var low = key.ToLowerInvariant();
        var i = low.LastIndexOf("_desc", StringComparison.Ordinal);
        if (i < 0) i = low.LastIndexOf("_title", StringComparison.Ordinal);
        return i < 0 ? key : key[..i];
    }

    private (Dictionary<string, int> missions, List<RankStep> ladder) Parse(string iniPath)
    {
        // title pair -> description pair, by sharing the key prefix.
        var titleByPrefix = new Dictionary<string, string>(StringComparer.Ordinal);
        var xpByPrefix = new Dictionary<string, int>(StringComparer.Ordinal);
        var rank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); // rank name -> max xp

        using var sr = new StreamReader(iniPath, Encoding.UTF8);
        string? line;
        while ((line = sr.ReadLine()) != null)
        {
            var eq = line.IndexOf('=');
            // Skips lines with no '=' and lines whose key would be empty.
            if (eq <= 0) continue;
            var key = line[..eq];
            var val = line[(eq + 1)..];

            // Any value may name ranks with their XP threshold.
            if (val.Contains("Reputation:"))
                foreach (Match m in RankRx.Matches(val))
                {
                    var name = m.Groups["r"].Value.Trim();
                    var xp = ParseXp(m.Groups["xp"].Value);
                    // Keeps the largest threshold per name: "Rang (1.000 XP)" followed by "Rang
                    // (2.000 XP)" stores 2000.
                    if (name.Length > 0 && (!rank.TryGetValue(name, out var cur) || xp > cur)) rank[name] = xp;
                }

            var kl = key.ToLowerInvariant();
            // A key containing "_title" is treated as a title even if it also contains "desc". The
            // desc branch matches "desc" with or without an underscore.
            if (kl.Contains("_title"))
            {
                var name = Clean(val);
                // A later title with the same prefix overwrites an earlier one.
                if (name.Length > 0) titleByPrefix[PrefixOf(key)] = name;
            }
            else if (kl.Contains("desc"))
            {
                var m = RufRx.Match(val);
                if (m.Success) xpByPrefix[PrefixOf(key)] = ParseXp(m.Groups["p"].Value);
            }
        }

        var missions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in titleByPrefix)
            if (xpByPrefix.TryGetValue(kv.Key, out var xp) && !missions.ContainsKey(kv.Value))
                missions[kv.Value] = xp;

        // Ranks with equal XP are ordered by name, so the ladder order is stable.
        var ladder = rank.Select(kv => new RankStep(kv.Key, kv.Value)).OrderBy(s => s.Xp).ThenBy(s => s.Rank).ToList();
        return (missions, ladder);
    }

    private bool TryLoadCache(string ini, long ticks)
    {
        try
        {
            if (!File.Exists(_cacheFile)) return false;
            var c = JsonSerializer.Deserialize<Cache>(File.ReadAllText(_cacheFile), JsonOpts);
            // The cache is used only when the ini path matches, ignoring case, and the ticks match
            // exactly.
            if (c == null || !string.Equals(c.IniPath, ini, StringComparison.OrdinalIgnoreCase) || c.IniTicks != ticks)
                return false;
            lock (_lock)
            {
                _missionPoints = new Dictionary<string, int>(c.Missions, StringComparer.OrdinalIgnoreCase);
                // Falls back to an empty ladder when the stored ladder is null.
                _ladder = c.Ladder ?? new List<RankStep>();
                Loaded = true;
            }
            return _missionPoints.Count > 0;
        }
        catch { return false; }
    }

    private void SaveCache(string ini, long ticks, Dictionary<string, int> missions, List<RankStep> ladder)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cacheFile)!);
            var c = new Cache { IniPath = ini, IniTicks = ticks, Missions = missions, Ladder = ladder };
            File.WriteAllText(_cacheFile, JsonSerializer.Serialize(c, JsonOpts));
        }
        catch (Exception ex) { _log?.Invoke("[RepTracker] Failed to save game rep cache: " + ex.Message); }
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

    private sealed class Cache
    {
        public string IniPath { get; set; } = "";
        public long IniTicks { get; set; }
        public Dictionary<string, int> Missions { get; set; } = new();
        public List<RankStep> Ladder { get; set; } = new();
    }
}
