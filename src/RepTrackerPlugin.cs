using System.Drawing;
using System.Text.Json;
using RepTracker.Core;
using RepTracker.Models;
using RepTracker.Services;
using RepTracker.UI;
using SCOverlay.API;

namespace RepTracker;

/// <summary>
/// The addon the overlay host loads: creates the stores, the log watcher, the bar and text
/// readers and the overlay window, measures the bar before and after each mission the log
/// reports and records one entry per mission.
/// </summary>
public sealed class RepTrackerPlugin : IAddon
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private IAddonHost _host = null!;
    private Action<string> _log = null!;
    private RepDatabase _db = null!;
    private TaxonomyStore _tax = null!;
    private CategoryStore _cats = null!;
    private GameRepData _gameData = null!;
    private OcrService _ocr = null!;
    private TextOcr _textOcr = null!;
    private LogWatcher? _watcher;
    private RepTrackerWpfWindow _window = null!;
    private string _settingsFile = "";
    private Settings _settings = new();

    /// <summary>Missions accepted and not ended yet, each with its "before" reading; newest last.</summary>
    private readonly List<(MissionContext Mission, OcrResult Before)> _open = new();
    private bool _inParty;

    public string Name => "RepTracker";

    public void Initialize(IAddonHost host)
    {
        _host = host;
        _log = msg => host.Log(msg);

        // The settings file lives in the database's folder, so the database is created first.
        // Settings load before anything below reads them: region, log path and party size.
        // LoadSettings logs through _host, which is already set.
        _db = new RepDatabase(_log);
        _settingsFile = Path.Combine(Path.GetDirectoryName(_db.FilePath)!, "settings.json");
        LoadSettings();
        _db.Load();
        var entries = _db.GetAll();
        _tax = new TaxonomyStore(_log);
        _tax.Load();
        _tax.LearnFrom(entries);
        _cats = new CategoryStore(_log);
        _cats.Load();
        _cats.RebuildFrom(entries);

        // Tesseract's data sits beside the addon's assembly. If the assembly has no directory, a
        // relative "tessdata" is used.
        var tessdata = Path.Combine(Path.GetDirectoryName(typeof(RepTrackerPlugin).Assembly.Location) ?? "", "tessdata");
        _ocr = new OcrService(tessdata, _log);
        // All zeros until a calibration has been saved.
        _ocr.SetRegion(new Rectangle(_settings.RegionX, _settings.RegionY, _settings.RegionWidth, _settings.RegionHeight));
        _textOcr = new TextOcr(tessdata, _log);

        _gameData = new GameRepData(_log);
        // Not awaited: game data loads in the background (the tests wait on Loaded), so rewards
        // and the ladder may still be missing for the first events.
        _gameData.LoadAsync(_settings.LogPath);
        StartWatcher(_settings.LogPath);

        _window = CreateWindow();
    }

    public void Toggle()
    {
        // A closed window is disposed, so the hotkey builds a new one.
        if (_window.IsDisposed) _window = CreateWindow();
        if (_window.Dispatcher.Invoke(() => _window.IsVisible)) _window.Hide();
        else _window.Show();
    }

    public void Shutdown()
    {
        // The watcher is disposed first, so no log event reaches a closed window or disposed OCR
        // engines. The null checks cover a Shutdown after a partial Initialize.
        _watcher?.Dispose();
        _window?.Close();
        _ocr?.Dispose();
        _textOcr?.Dispose();
    }

    private RepTrackerWpfWindow CreateWindow()
    {
        var logPath = _settings.LogPath;
        var window = new RepTrackerWpfWindow(_host, _db, _tax, _gameData, logPath, File.Exists(logPath),
            OnLogPathChosen, OnCalibrate, OnTestMeasure, _settings.PartySize, OnPartySize, OnEntryEdited, OnStartSetup);
        // Preselects the newest entry's company and department. With no entries both are null.
        var newest = _db.GetRecent(1).FirstOrDefault();
        window.UpdateCategories(_cats.GetAll(), newest?.Company, newest?.Department);
        return window;
    }

    private void StartWatcher(string logPath)
    {
        // Only one watcher may feed OnLogEvent, so the old one is disposed before the new one
        // starts.
        _watcher?.Dispose();
        _watcher = new LogWatcher(logPath, OnLogEvent, _log);
        _watcher.Start();
    }

    // ---------------------------------------------------------------------
    // Log events (on the watcher's thread)
    // ---------------------------------------------------------------------
    private void OnLogEvent(LogEvent ev)
    {
        // Missing ids and names become "", which FindOpen treats as absent.
        switch (ev.Type)
        {
            case LogEventType.MissionAccepted:
                var mission = new MissionContext
                {
                    MissionId = ev.MissionId ?? "", MissionName = ev.MissionName ?? "", AcceptedAt = ev.Timestamp,
                };
                // The before reading is taken at acceptance. It blocks the watcher's thread until
                // done, so later log lines wait.
                _open.Add((mission, MeasureAsync().GetAwaiter().GetResult()));
                _window.SetStatus($"Accepted: {mission.MissionName}");
                break;
            case LogEventType.CommsInfo:
                OnCommsInfo(ev);
                break;
            case LogEventType.MissionShared:
                // An id that matches no open mission marks the newest one instead.
                if (FindOpen(ev.MissionId, null, newestAsFallback: true) is { } shared) shared.Mission.MissionShared = true;
                break;
            case LogEventType.MissionCompleted:
            case LogEventType.MissionWithdrawn:
                OnMissionEnded(ev);
                break;
            case LogEventType.PartyJoined:
                _inParty = true;
                break;
            case LogEventType.PartyLeft:
                // Leaving a party resets the stored size to 1. Joining leaves the size to the
                // user.
                _inParty = false;
                _settings.PartySize = 1;
                SaveSettings();
                _window.SetPartySize(1);
                break;
        }
    }

    /// <summary>The open mission with this id, else the one with this name, else (where asked)
    /// the newest one.</summary>
    private (MissionContext Mission, OcrResult Before)? FindOpen(string? missionId, string? missionName, bool newestAsFallback)
    {
        // Ids are tried across the whole list before any name, and blank ids or names never match.
        // _open[^1] is the most recently accepted mission.
        foreach (var o in _open)
            if (!string.IsNullOrWhiteSpace(missionId) && o.Mission.MissionId == missionId) return o;
        foreach (var o in _open)
            if (!string.IsNullOrWhiteSpace(missionName) && string.Equals(o.Mission.MissionName, missionName, StringComparison.OrdinalIgnoreCase)) return o;
        return newestAsFallback && _open.Count > 0 ? _open[^1] : null;
    }

    private void OnCommsInfo(LogEvent ev)
    {
        if (FindOpen(ev.MissionId, null, newestAsFallback: true) is { } open)
        {
            var m = open.Mission;
            if (!string.IsNullOrWhiteSpace(ev.Faction)) m.Faction = ev.Faction;
            if (!string.IsNullOrWhiteSpace(ev.MissionGiver)) m.MissionGiver = ev.MissionGiver;
            if (!string.IsNullOrWhiteSpace(ev.MissionType)) m.MissionType = ev.MissionType;
        }
        // Same key rule as the mapping learned in OnMissionEnded (giver, else faction). The two
        // must agree or a learned mapping is never found.
        var key = !string.IsNullOrWhiteSpace(ev.MissionGiver) ? ev.MissionGiver : ev.Faction;
        if (_cats.TryGetMapping(key, out var category, out var rank))
        {
            // The category is "Company · Department", as RepTrackerWpfWindow.Compose makes it.
            var parts = category.Split(" · ", 2);
            // Without the separator, the whole string is the company and the department is empty.
            _window.SuggestForMission(parts[0], parts.Length > 1 ? parts[1] : "", rank);
        }
    }

    /// <summary>The notification and the MissionEnded line both end a mission: the first one
    /// that matches an open mission records it, the other finds it gone.</summary>
    private void OnMissionEnded(LogEvent ev)
    {
        // No newest fallback here: an end event that matches nothing must not close an unrelated
        // mission.
        if (FindOpen(ev.MissionId, ev.MissionName, newestAsFallback: false) is not { } open) return;
        // Removed before measuring, so the second end event for this mission finds nothing.
        _open.Remove(open);
        var m = open.Mission;
        var before = open.Before;
        var after = MeasureAsync().GetAwaiter().GetResult();
        // This runs on the watcher's thread, so the selection is read through the window's
        // Dispatcher.
        var (company, department, category, rank) = _window.Dispatcher.Invoke(() =>
            (_window.SelectedCompany, _window.SelectedDepartment, _window.SelectedCategory, _window.RankText));
        // A stored size below 1 counts as solo. Example: before 42.5, after 47.0 gives a delta of
        // 4.5; with 3 in the party MissionRepFull is 13.5.
        var partySize = Math.Max(1, _settings.PartySize);
        // Computed even when a reading failed. OcrSuccess marks such entries, and AnalysisWindow
        // leaves them out.
        var delta = after.ProgressPercent - before.ProgressPercent;
        // AnalysisWindow filters on "Complete". ExpectedRepPoints 0 means no published reward was
        // found.
        var entry = new RepEntry
        {
            Timestamp = ev.Timestamp,
            MissionId = m.MissionId,
            MissionName = m.MissionName,
            Faction = m.Faction,
            MissionGiver = m.MissionGiver,
            MissionType = m.MissionType,
            MissionShared = m.MissionShared,
            RepPercentBefore = before.ProgressPercent,
            RepPercentAfter = after.ProgressPercent,
            RepPercentDelta = delta,
            OcrSuccess = before.Success && after.Success,
            Company = company,
            Department = department,
            Category = category,
            Rank = rank,
            PartySize = partySize,
            InParty = _inParty || partySize > 1,
            MissionRepFull = delta * partySize,
            ExpectedRepPoints = _gameData.TryGetMissionPoints(m.MissionName, out var points) ? points : 0,
            CompletionType = ev.Type == LogEventType.MissionWithdrawn ? "Withdrawn" : "Complete",
        };

        // Stored first, so the rebuild below counts this entry.
        _db.Add(entry);
        _tax.LearnFrom(new[] { entry });
        var key = !string.IsNullOrWhiteSpace(m.MissionGiver) ? m.MissionGiver : m.Faction;
        _cats.LearnMappings(new[] { (key, entry.Category, entry.Rank) });
        _cats.RebuildFrom(_db.GetAll());
        _window.UpdateCategories(_cats.GetAll(), null, null);
        _window.RefreshData();
        // When both readings failed, the before reading's reason is shown.
        _window.SetStatus(entry.OcrSuccess
            ? $"{m.MissionName}: {delta:+0.0;-0.0;0.0}%"
            : $"{m.MissionName}: not measured ({(before.Success ? "after" : "before")}: {(before.Success ? after : before).Reason})");
    }

    // ---------------------------------------------------------------------
    // A reading: the board scan (where Tesseract is ready), then the bar
    // ---------------------------------------------------------------------
    private async Task<OcrResult> MeasureAsync()
    {
        // A failed screenshot is logged and leaves shot null. The bar reading still runs, handed a
        // null image.
        Image? shot = null;
        try { shot = await _host.CaptureScreenAsync().ConfigureAwait(false); }
        catch (Exception ex) { _host.LogError("[RepTracker] Screenshot failed", ex); }

        // The board scan only suggests a company and department; it does not change the returned
        // reading.
        if (shot != null && _textOcr.Ready)
        {
            using var bmp = new Bitmap(shot);
            var scan = ReputationScan.From(_textOcr.ReadWords(bmp), _tax.CompanyNames());
            if (scan.Company.Length > 0) _window.SuggestForMission(scan.Company, scan.Department, "");
        }
        // CaptureDelphiRepAsync disposes what it is handed, so it gets a copy.
        using (shot)
            return await _ocr.CaptureDelphiRepAsync(() => Task.FromResult<Image?>(shot == null ? null : new Bitmap(shot)))
                .ConfigureAwait(false);
    }

    // ---------------------------------------------------------------------
    // The window's callbacks (on the UI thread)
    // ---------------------------------------------------------------------
    private void OnCalibrate() => _ = CalibrateAsync();

    private async Task CalibrateAsync()
    {
        try
        {
            using var shot = await _host.CaptureScreenAsync();
            if (shot == null) { _window.SetStatus("Calibration: no screenshot."); return; }
            using var bmp = new Bitmap(shot);
            var region = _window.Dispatcher.Invoke(() =>
            {
                using var selector = new RegionSelector(bmp);
                return selector.ShowDialog() == System.Windows.Forms.DialogResult.OK ? selector.SelectedRegion : Rectangle.Empty;
            });
            // Cancelling keeps the old region in the OCR service and in settings.
            if (region.IsEmpty) { _window.SetStatus("Calibration cancelled."); return; }
            // Applied at once and saved, so Initialize uses it on the next start.
            _ocr.SetRegion(region);
            (_settings.RegionX, _settings.RegionY, _settings.RegionWidth, _settings.RegionHeight) = (region.X, region.Y, region.Width, region.Height);
            SaveSettings();
            _window.SetStatus($"Calibrated: {region.Width} x {region.Height} px");
        }
        catch (Exception ex) { _host.LogError("[RepTracker] Calibration failed", ex); }
    }

    private void OnTestMeasure() => _ = TestMeasureAsync();

    private async Task TestMeasureAsync()
    {
        try
        {
            // Run on a pool thread so screenshot and OCR work stay off the UI thread.
            var r = await Task.Run(MeasureAsync);
            _window.SetStatus(r.Success ? $"Test measure: {r.ProgressPercent:0.0}%" : $"Test measure failed: {r.Reason}");
        }
        catch (Exception ex) { _host.LogError("[RepTracker] Test measure failed", ex); }
    }

    /// <summary>
    /// Both steps catch their own exceptions. A missing log only warns. Calibration runs first so
    /// the test measure reads the new region.
    /// </summary>
    private async void OnStartSetup()
    {
        if (!File.Exists(_settings.LogPath))
            _host.Window.ShowToast("Game.log not found. Choose it in Settings.", "RepTracker", NotificationLevel.Warning, 6);
        await CalibrateAsync();
        await TestMeasureAsync();
    }

    private void OnLogPathChosen(string path)
    {
        _settings.LogPath = path;
        SaveSettings();
        StartWatcher(path);
        _gameData.LoadAsync(path);
        _window.UpdateLogPath(path, File.Exists(path));
    }

    private void OnPartySize(int n)
    {
        _settings.PartySize = n;
        SaveSettings();
    }

    private void OnEntryEdited()
    {
        var entries = _db.GetAll();
        _tax.LearnFrom(entries);
        _cats.RebuildFrom(entries);
        _window.UpdateCategories(_cats.GetAll(), null, null);
        _window.RefreshData();
    }

    // ---------------------------------------------------------------------
    // settings.json, beside entries.json
    // ---------------------------------------------------------------------
    private sealed class Settings
    {
        /// <summary>
        /// Defaults apply when settings.json is missing or unreadable.
        /// </summary>
        public string LogPath { get; set; } = @"C:\Program Files\Roberts Space Industries\StarCitizen\LIVE\Game.log";
        public int RegionX { get; set; }
        public int RegionY { get; set; }
        public int RegionWidth { get; set; }
        public int RegionHeight { get; set; }
        public int PartySize { get; set; } = 1;
    }

    private void LoadSettings()
    {
        try
        {
            // A file holding JSON null gives defaults. On a read or parse error the current
            // settings are kept and the error is logged.
            if (File.Exists(_settingsFile))
                _settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(_settingsFile), JsonOpts) ?? new Settings();
        }
        catch (Exception ex) { _host.Log("[RepTracker] Failed to load settings: " + ex.Message); }
    }

    private void SaveSettings()
    {
        try
        {
            // A failed save is only logged; the change still holds in memory.
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsFile)!);
            File.WriteAllText(_settingsFile, JsonSerializer.Serialize(_settings, JsonOpts));
        }
        catch (Exception ex) { _host.Log("[RepTracker] Failed to save settings: " + ex.Message); }
    }
}
