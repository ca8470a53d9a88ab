/*
 * Keeps reputation entries in memory and persists them as one indented JSON array at
 * SCOverlay/RepTracker/entries.json under ApplicationData. A single lock guards the list, Add and
 * Remove rewrite the whole file after each change, and readers get new lists sorted by Timestamp.
 * Load should run before the first Add or Remove, because a save writes only what is in memory and
 * would replace entries still on disk. Load and save errors go to the optional log callback
 * instead of throwing.
 */
using System.Text;
using System.Text.Json;
using RepTracker.Models;

namespace RepTracker.Services;

public sealed class RepDatabase
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private readonly string _dir;
    private readonly string _file;
    private readonly Action<string>? _log;
    private readonly object _lock = new();
    /// <summary>
    /// Held in insertion order; each reader sorts its own copy.
    /// </summary>
    private readonly List<RepEntry> _entries = new();

    public RepDatabase(Action<string>? log = null)
    {
        _log = log;
        // Only computes paths; nothing is created on disk until a save or export.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _dir = Path.Combine(appData, "SCOverlay", "RepTracker");
        _file = Path.Combine(_dir, "entries.json");
    }

    public string FilePath => _file;

    /// <summary>
    /// A missing file leaves the list untouched, a parsed file replaces it, and any other failure,
    /// such as a read error, is logged and also leaves it as is.
    /// </summary>
    public void Load()
    {
        lock (_lock)
        {
            try
            {
                if (!File.Exists(_file))
                    return;
                var json = File.ReadAllText(_file);
                List<RepEntry>? list;
                try { list = JsonSerializer.Deserialize<List<RepEntry>>(json, JsonOpts); }
                catch (JsonException ex)
                {
                    // A corrupt file is kept as entries.json.bad, so the next save does not
                    // overwrite it, and what was in memory stays.
                    File.Move(_file, _file + ".bad", true);
                    _log?.Invoke($"[RepTracker] Malformed entries kept as entries.json.bad: {ex.Message}");
                    return;
                }
                // Cleared only after a successful parse.
                _entries.Clear();
                // A file holding JSON null parses to null, which leaves the list empty.
                if (list != null)
                    _entries.AddRange(list);
                _log?.Invoke($"[RepTracker] {_entries.Count} entries loaded.");
            }
            catch (Exception ex)
            {
                _log?.Invoke($"[RepTracker] Load failed: {ex.Message}");
            }
        }
    }

    public void Add(RepEntry entry)
    {
        lock (_lock)
        {
            _entries.Add(entry);
            // Saving inside the lock keeps file writes in the same order as the changes; if the
            // save fails, the entry still stays in memory.
            Save_NoLock();
        }
    }

    public void Save()
    {
        lock (_lock) Save_NoLock();
    }

    public bool Remove(RepEntry entry)
    {
        lock (_lock)
        {
            // Removes the first element equal to entry; when none matches, nothing is written.
            var removed = _entries.Remove(entry);
            if (removed) Save_NoLock();
            return removed;
        }
    }

    /// <summary>
    /// Caller must already hold _lock; this writes the full list and recreates the folder if it is
    /// gone.
    /// </summary>
    private void Save_NoLock()
    {
        try
        {
            Directory.CreateDirectory(_dir);
            var json = JsonSerializer.Serialize(_entries, JsonOpts);
            File.WriteAllText(_file, json);
        }
        catch (Exception ex)
        {
            _log?.Invoke($"[RepTracker] Save failed: {ex.Message}");
        }
    }

    public List<RepEntry> GetAll()
    {
        lock (_lock) return _entries.OrderByDescending(e => e.Timestamp).ToList();
    }

    public List<RepEntry> GetRecent(int count)
    {
        lock (_lock) return _entries.OrderByDescending(e => e.Timestamp).Take(count).ToList();
    }

    public int Count
    {
        get
        {
            lock (_lock) return _entries.Count;
        }
    }

    /// <summary>
    /// Unlike Save, failures here reach the caller. Rows run oldest first, and the default name
    /// uses local time to the second. Numbers follow the current culture, so 12.5 may print as
    /// "12,5"; the semicolon delimiter keeps such values in one field.
    /// </summary>
    public string ExportCsv(string? targetPath = null)
    {
        lock (_lock)
        {
            targetPath ??= Path.Combine(_dir,
                $"reptracker_export_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
            var sb = new StringBuilder();
            sb.AppendLine("Timestamp;MissionName;Company;Department;Rank;Faction;MissionGiver;MissionType;Before;After;Delta;FullRep;PartySize;Shared;OcrSuccess;CompletionType");
            foreach (var e in _entries.OrderBy(e => e.Timestamp))
            {
                sb.AppendLine(string.Join(";",
                    e.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"),
                    Csv(e.MissionName),
                    Csv(e.Company),
                    Csv(e.Department),
                    Csv(e.Rank),
                    Csv(e.Faction),
                    Csv(e.MissionGiver),
                    Csv(e.MissionType),
                    e.RepPercentBefore.ToString("0.0"),
                    e.RepPercentAfter.ToString("0.0"),
                    e.RepPercentDelta.ToString("0.0"),
                    e.MissionRepFull.ToString("0.0"),
                    e.PartySize,
                    e.MissionShared,
                    e.OcrSuccess,
                    Csv(e.CompletionType)));
            }

            Directory.CreateDirectory(_dir);
            File.WriteAllText(targetPath, sb.ToString(), Encoding.UTF8);
            return targetPath;
        }
    }

    private static string Csv(string? s)
    {
        s ??= "";
        // Quotes a field only when it holds the delimiter, a quote or a newline, doubling inner
        // quotes: a "b" becomes "a ""b""". Null is written as an empty field.
        if (s.Contains(';') || s.Contains('"') || s.Contains('\n'))
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        return s;
    }
}
