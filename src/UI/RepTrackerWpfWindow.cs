/*
 * Drives a WPF overlay that lists recent reputation entries, forecasts missions left to rank-up
 * per track, and keeps Company/Department/Rank combos in sync. The plugin pushes data in through
 * public methods that re-queue themselves on the window's dispatcher. User actions go back out
 * through the callbacks given to the constructor. RefreshData rebuilds the table and the
 * statistics from RepDatabase. The combos merge TaxonomyStore entries with values seen in stored
 * entries, while the _suppressCascade flag stops their SelectionChanged handlers from firing
 * during programmatic refills. Settings and the entry editor are WinForms forms created through
 * the host and reused or replaced while open.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RepTracker.Models;
using RepTracker.Services;
using SCOverlay.API;
using WpfColor = System.Windows.Media.Color;
using WfDialogResult = System.Windows.Forms.DialogResult;

namespace RepTracker.UI;

/// <summary>
/// RepTracker overlay window (always-on-top, moveable).
///
/// <para><b>Thread:</b> <see cref="UpdateCategories"/> / <see cref="SetPartySize"/> /
/// <see cref="SetStatus"/> / <see cref="RefreshData"/> all marshal onto the
/// window's dispatcher via BeginInvoke, so they may be called from any thread.</para>
///
/// <para><b>WinForms dialogs:</b> the settings form and the entry editor are
/// WinForms windows created through the host.</para>
/// </summary>
public partial class RepTrackerWpfWindow : Window
{
    private readonly IAddonHost _host;
    private readonly RepDatabase _db;
    private readonly TaxonomyStore _tax;
    private readonly GameRepData _gameData;
    /// <summary>
    /// Callback the plugin gets with the file chosen in the log picker; this window never stores
    /// the path itself, it only shows what UpdateLogPath later reports.
    /// </summary>
    private readonly Action<string> _onLogPathChosen;
    private readonly Action _onCalibrate;
    private readonly Action _onTestMeasure;
    /// <summary>
    /// Called with every valid party size (1 or more) typed into PartyBox.
    /// </summary>
    private readonly Action<int> _onPartySize;
    /// <summary>
    /// Called after an entry is deleted or saved in the editor, so the plugin can react to the
    /// changed database.
    /// </summary>
    private readonly Action _onEntryEdited;
    private readonly Action _onStartSetup;

    /// <summary>
    /// Shown in the settings label together with _logFound; both are replaced only through
    /// UpdateLogPath.
    /// </summary>
    private string _logPath;
    private bool _logFound;
    /// <summary>
    /// Set by the Closed handler; every public entry point except Close checks it, so calls still
    /// queued with BeginInvoke do nothing once the window is gone.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// True while combo items or text are being set from code; the SelectionChanged handlers skip
    /// their cascade then, so a refill does not re-trigger department/rank refills and overwrite
    /// the text being restored.
    /// </summary>
    private bool _suppressCascade;

    /// <summary>
    /// Child windows are kept so reopening reuses them and the Closed handler can close them with
    /// this window.
    /// </summary>
    private TaxonomyEditor? _taxEditor;
    private AnalysisWindow? _analysisWindow;
    private System.Windows.Forms.Form? _settingsForm;
    private System.Windows.Forms.Form? _editForm;
    /// <summary>
    /// Held so UpdateLogPath can update the label while the settings form is open; UpdatePathLabel
    /// ignores it once the form is disposed.
    /// </summary>
    private System.Windows.Forms.Label? _pathLabel;

    /// <summary>Company+department combos — composed into the internal category propagated to the plugin.</summary>
    public string SelectedCompany => (CompanyCombo?.Text ?? "").Trim();
    /// <summary>
    /// Trimmed text, not the selected item, so free-typed values count as well.
    /// </summary>
    public string SelectedDepartment => (DeptCombo?.Text ?? "").Trim();
    /// <summary>the stored category string ("Company · Department").</summary>
    public string SelectedCategory => Compose(SelectedCompany, SelectedDepartment);
    /// <summary>
    /// Free text of the rank combo, trimmed; empty when nothing is chosen or typed.
    /// </summary>
    public string RankText => (RankCombo?.Text ?? "").Trim();

    /// <summary>
    /// Reports the closed flag rather than a real disposal state; a Window has none.
    /// </summary>
    public bool IsDisposed => _closed;
    /// <summary>
    /// Hides Window.IsVisible so a closed window always reports false.
    /// </summary>
    public new bool IsVisible => !_closed && base.IsVisible;

    /// <summary>Category string: Company + Department joined by " · " (department optional).</summary>
    public static string Compose(string company, string department)
        => string.IsNullOrWhiteSpace(department) ? company.Trim() : $"{company.Trim()} · {department.Trim()}";

    /// <summary>
    /// Bound to EntryGrid as its ItemsSource; RefreshData clears and refills it.
    /// </summary>
    private readonly ObservableCollection<EntryRow> _rows = new();
    /// <summary>
    /// Categories last passed to UpdateCategories; SyncRankFromCategory looks up the rank here by
    /// composed name.
    /// </summary>
    private List<RepCategory> _cats = new();
    /// <summary>
    /// The 30 newest entries from the last RefreshData.
    /// </summary>
    private List<RepEntry> _recent = new();

    public RepTrackerWpfWindow(IAddonHost host, RepDatabase db, TaxonomyStore tax, GameRepData gameData,
        string logPath, bool logFound,
        Action<string> onLogPathChosen, Action onCalibrate, Action onTestMeasure,
        int partySize, Action<int> onPartySize, Action onEntryEdited, Action onStartSetup)
    {
        // Named controls are only usable after InitializeComponent, so it must come before any
        // handler wiring below.
        InitializeComponent();
        SCOverlayNyx.NyxBridge.Apply(this, host);

        _host = host;
        _db = db;
        _tax = tax;
        _gameData = gameData;
        _logPath = logPath;
        _logFound = logFound;
        _onLogPathChosen = onLogPathChosen;
        _onCalibrate = onCalibrate;
        _onTestMeasure = onTestMeasure;
        _onPartySize = onPartySize;
        _onEntryEdited = onEntryEdited;
        _onStartSetup = onStartSetup;

        // Binding to the collection lets RefreshData update the grid by mutating _rows instead of
        // reassigning ItemsSource.
        EntryGrid.ItemsSource = _rows;
        // Party sizes below 1 are shown as 1.
        PartyBox.Text = Math.Max(1, partySize).ToString();

        // --- drag the overlay by the title bar ---
        TitleBar.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws unless the left button is down, hence the state check.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        };

        // --- title-bar close = hide ---
        BtnClose.Click += (_, _) => Hide();
        // The close button only hides; the window stays alive for later Show calls.
        BtnSetup.Click += (_, _) => _onStartSetup();
        BtnMeasure.Click += (_, _) => _onTestMeasure();
        BtnAnalysis.Click += (_, _) => OpenAnalysis();
        BtnRefresh.Click += (_, _) => RefreshData();
        BtnSettings.Click += (_, _) => OpenSettings();

        // Category cascade: Company chosen → its departments, their ranks. During SelectionChanged
        // the combo's Text still holds the old value, so the picked item is taken over first.
        CompanyCombo.SelectionChanged += (_, e) => { if (!_suppressCascade) { if (e.AddedItems.Count > 0) CompanyCombo.Text = e.AddedItems[0] as string; UpdateDepartmentOptions(); UpdateRankOptions(); SyncRankFromCategory(); } };
        // Same cascade one level down: a department change refills ranks and re-syncs the rank
        // field.
        DeptCombo.SelectionChanged += (_, e) => { if (!_suppressCascade) { if (e.AddedItems.Count > 0) DeptCombo.Text = e.AddedItems[0] as string; UpdateRankOptions(); SyncRankFromCategory(); } };
        // Typed text produces no SelectionChanged, so leaving the combo refreshes the dependent
        // lists instead.
        CompanyCombo.LostFocus += (_, _) => UpdateDepartmentOptions();
        DeptCombo.LostFocus += (_, _) => UpdateRankOptions();

        // mission party size: digits only; change is propagated to the plugin
        PartyBox.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsDigit);
        // Empty text or 0 is not forwarded, so the plugin keeps its last valid size while the box
        // is being edited.
        PartyBox.TextChanged += (_, _) =>
        {
            if (int.TryParse(PartyBox.Text.Trim(), out int n) && n >= 1) _onPartySize(n);
        };

        // entry grid: Edit / Delete
        EntryGrid.MouseDoubleClick += (_, _) => EditSelectedEntry();
        EntryGrid.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Delete) { DeleteSelectedEntry(); e.Handled = true; }
        };
        // Context menu offers the same two actions as double-click and the Delete key.
        var rowMenu = new ContextMenu();
        var editItem = new MenuItem { Header = "Edit" };
        editItem.Click += (_, _) => EditSelectedEntry();
        var deleteItem = new MenuItem { Header = "Delete" };
        deleteItem.Click += (_, _) => DeleteSelectedEntry();
        rowMenu.Items.Add(editItem);
        rowMenu.Items.Add(deleteItem);
        EntryGrid.ContextMenu = rowMenu;

        // The flag is set first so queued dispatcher calls stop at once; errors closing child
        // windows are swallowed so shutdown always completes.
        Closed += (_, _) =>
        {
            _closed = true;
            try
            {
                _taxEditor?.Close(); _analysisWindow?.Close();
                if (_settingsForm is { IsDisposed: false }) _settingsForm.Close();
                if (_editForm is { IsDisposed: false }) _editForm.Close();
            }
            catch { /* nothing to do */ }
        };

        // First fill of table and statistics, after all fields are assigned, since RefreshData
        // reads _db.
        RefreshData();
    }

    // ---------------------------------------------------------------------
    // Public API used by the plugin
    // ---------------------------------------------------------------------
    public new void Show()
    {
        // Hides Window.Show; after close it does nothing instead of failing on a closed window.
        if (_closed) return;
        // Invoke rather than BeginInvoke, so a caller on another thread waits until the window is
        // shown.
        if (!CheckAccess()) { Dispatcher.Invoke(Show); return; }
        base.Show();
        // Forces topmost and activation each time so the overlay comes to the front.
        Visibility = System.Windows.Visibility.Visible;
        Topmost = true;
        Activate();
        _host.BlockGameInput(false);
    }

    public new void Hide()
    {
        if (_closed) return;
        // Synchronous like Show, so the window is hidden when the call returns.
        if (!CheckAccess()) { Dispatcher.Invoke(Hide); return; }
        base.Hide();
    }

    public new void Close()
    {
        // Not guarded by _closed, so it can be called again after the window has closed.
        if (!CheckAccess()) { Dispatcher.Invoke(Close); return; }
        base.Close();
    }

    public void SetStatus(string text)
    {
        if (_closed) return;
        if (!CheckAccess()) { Dispatcher.BeginInvoke(() => SetStatus(text)); return; }
        // Null becomes empty; longer text is cut to 70 characters including the ellipsis (see
        // Trunc).
        StatusText.Text = Trunc(text ?? "", 70);
    }

    public void SetPartySize(int n)
    {
        if (_closed) return;
        if (!CheckAccess()) { Dispatcher.BeginInvoke(() => SetPartySize(n)); return; }
        var txt = Math.Max(1, n).ToString();
        // Writing only on change avoids a TextChanged that would send the same value back through
        // _onPartySize.
        if (PartyBox.Text != txt) PartyBox.Text = txt;
    }

    public void UpdateLogPath(string path, bool found)
    {
        if (_closed) return;
        if (!CheckAccess()) { Dispatcher.BeginInvoke(() => UpdateLogPath(path, found)); return; }
        _logPath = path;
        _logFound = found;
        // Updates the settings label only if that form is open; otherwise the new values show the
        // next time it is built.
        UpdatePathLabel();
    }

    public void RefreshData()
    {
        if (_closed) return;
        if (!CheckAccess()) { Dispatcher.BeginInvoke(RefreshData); return; }

        // Only the newest 30 entries are listed; the statistics below read all entries.
        _recent = _db.GetRecent(30);
        _rows.Clear();
        foreach (var e in _recent)
        {
            // Column falls back from Category to Faction to a dash when both are blank.
            var sparte = !string.IsNullOrWhiteSpace(e.Category) ? e.Category
                : !string.IsNullOrWhiteSpace(e.Faction) ? e.Faction : "—";
            // Unmeasured entries (OcrSuccess false) show a dash and the dim brush. Measured ones
            // get an explicit "+" for zero or gains, e.g. 1.5 gives "+1.5%", while -2 formats as
            // "-2.0%". Party shows "3er" for size 3, otherwise "Party" or "Solo" from InParty. A
            // "Withdrawn" completion type wins over the measurement state.
            _rows.Add(new EntryRow
            {
                Zeit = e.Timestamp.ToString("HH:mm"),
                Mission = string.IsNullOrWhiteSpace(e.MissionName) ? "(no name)" : e.MissionName,
                Sparte = sparte,
                Delta = e.OcrSuccess ? $"{(e.RepPercentDelta >= 0 ? "+" : "")}{e.RepPercentDelta:0.0}%" : "—",
                DeltaBrush = !e.OcrSuccess ? DimBrush : (e.RepPercentDelta >= 0 ? PosBrush : NegBrush),
                Party = e.PartySize > 1 ? $"{e.PartySize}er" : (e.InParty ? "Party" : "Solo"),
                Gemessen = e.CompletionType == "Withdrawn" ? "withdrawn"
                    : (e.OcrSuccess ? "OK" : "—"),
                Entry = e,
            });
        }
        // Rebuilt from the whole database each refresh.
        StatsText.Text = BuildStats();
    }

    /// <summary>Per-track forecast of the missions left until rank-up, both solo
    /// and with the party size used so far.</summary>
    private string BuildStats()
    {
        // Only measured, completed entries with a category count toward the forecast.
        var entries = _db.GetAll()
            .Where(e => e.OcrSuccess && e.CompletionType == "Complete" && !string.IsNullOrWhiteSpace(e.Category))
            .ToList();
        // With no such entry the text still reports the total entry count.
        if (entries.Count == 0)
            return $"Entries total: {_db.Count}   ·   No measured mission yet for a forecast.";

        var lines = entries
            .GroupBy(e => e.Category)
            .Select(g =>
            {
                // Current percent and rank come from the newest entry of the track.
                var list = g.OrderBy(e => e.Timestamp).ToList();
                var cur  = list.Last().RepPercentAfter;
                var rank = list.Last().Rank;
                // Near-zero deltas are dropped so they do not pull the averages down.
                var nonZero = list.Where(e => Math.Abs(e.RepPercentDelta) > 0.001f).ToList();
                // Example track at 40% with two entries: +2.0 in a party of 3 and +4.0 solo.
                // perMission is (2+4)/2 = 3.0, perPers is (2·3 + 4·1)/2 = 5.0, and avgParty is 2.
                // So the solo forecast is ceil(60/5) = 12 and "as before" is ceil(60/3) = 20.
                float perMission = nonZero.Count > 0 ? nonZero.Average(e => e.RepPercentDelta) : 0f;
                float perPers    = nonZero.Count > 0 ? nonZero.Average(e => e.RepPercentDelta * Math.Max(1, e.PartySize)) : 0f;
                float avgParty   = nonZero.Count > 0 ? (float)nonZero.Average(e => Math.Max(1, e.PartySize)) : 1f;
                // The party hint and the "as before" forecast appear only when the average party
                // is above 1.05.
                var asBefore = avgParty > 1.05f ? $"  (in {avgParty:0.#}-party: +{perMission:0.0}%/dir)" : "";
                // Below 0.05% per mission no count is computed; a dash is shown instead.
                var solo     = perPers > 0.05f ? $"~{Math.Ceiling((100 - cur) / perPers):0} solo" : "—";
                var withPars = (avgParty > 1.05f && perMission > 0.05f)
                    ? $" / ~{Math.Ceiling((100 - cur) / perMission):0} as before" : "";
                var rankTag = string.IsNullOrWhiteSpace(rank) ? "" : $" · {rank}";
                // Category plus rank is cut to 46 characters.
                return $"{Trunc(g.Key + rankTag, 46)}:  {cur:0.0}%   ·   Ø +{perPers:0.0}%/Mission{asBefore} ({g.Count()}×)   ·   {solo}{withPars} to rank-up";
            })
            .OrderBy(s => s) // stable order
            .Take(6);
        return $"Entries total: {_db.Count}   ·   Forecast by track:\n" + string.Join("\n", lines);
    }

    /// <summary>When a mission category is selected, align the rank field with
    /// its track.</summary>
    private void SyncRankFromCategory()
    {
        var cname = SelectedCategory;
        // Matches case-insensitively on the composed "Company · Department" string.
        var cat = _cats.FirstOrDefault(c => c.Name.Equals(cname, StringComparison.OrdinalIgnoreCase));
        // Leaves the rank field as it is when no category matches or it has no rank.
        if (cat != null && !string.IsNullOrWhiteSpace(cat.Rank))
            RankCombo.Text = cat.Rank;
    }

    /// <summary>Departments of the selected Company = taxonomy ∪ those seen in
    /// the entries. Empty department is allowed (shown as an option).</summary>
    private void UpdateDepartmentOptions()
    {
        // Current text is restored after the refill, even when it is not among the new items.
        var keep = DeptCombo.Text;
        var fromEntries = _db.GetAll()
            .Where(e => string.Equals(e.Company, SelectedCompany, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(e.Department))
            .Select(e => e.Department);
        // Taxonomy departments come first, then ones seen in entries; duplicates are removed
        // case-insensitively, keeping the first spelling.
        var list = _tax.DepartmentsFor(SelectedCompany).Concat(fromEntries)
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        FillCombo(DeptCombo, list, keep);
        // An empty department field is filled with the first option, if there is one.
        if (string.IsNullOrWhiteSpace(DeptCombo.Text) && list.Count > 0) DeptCombo.Text = list[0];
    }

    /// <summary>Ranks of the selected Company/Department = taxonomy ∪ those seen in the entries.</summary>
    private void UpdateRankOptions()
    {
        // Same merge as UpdateDepartmentOptions, filtered by both company and department, but an
        // empty field stays empty.
        var keep = RankCombo.Text;
        var fromEntries = _db.GetAll()
            .Where(e => string.Equals(e.Company, SelectedCompany, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(e.Department, SelectedDepartment, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(e.Rank))
            .Select(e => e.Rank);
        var list = _tax.RanksFor(SelectedCompany, SelectedDepartment).Concat(fromEntries)
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        FillCombo(RankCombo, list, keep);
    }

    /// <summary>The Company combo takes over the taxonomy companies plus those
    /// seen in the entries; with no company chosen yet the suggestion is pre-selected.</summary>
    public void UpdateCategories(List<RepCategory> cats, string? suggestedCompany, string? suggestedDepartment)
    {
        if (_closed) return;
        if (!CheckAccess()) { Dispatcher.BeginInvoke(() => UpdateCategories(cats, suggestedCompany, suggestedDepartment)); return; }

        // Null becomes an empty list so SyncRankFromCategory can always query it.
        _cats = cats ?? new List<RepCategory>();
        // Companies are merged from the taxonomy and stored entries, case-insensitively
        // deduplicated and sorted.
        var companies = _tax.CompanyNames()
            .Concat(_db.GetAll().Select(e => e.Company))
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c)
            .ToList();
        var keep = SelectedCompany;
        FillCombo(CompanyCombo, companies, keep);
        // The suggestion only applies when no company is set; a company the user already chose is
        // kept.
        if (string.IsNullOrWhiteSpace(keep) && !string.IsNullOrWhiteSpace(suggestedCompany))
        {
            CompanyCombo.Text = suggestedCompany;
            UpdateDepartmentOptions();
            // Department is set after its options are filled, so FillCombo's restore of the old
            // text cannot overwrite it.
            if (!string.IsNullOrWhiteSpace(suggestedDepartment)) DeptCombo.Text = suggestedDepartment;
            UpdateRankOptions();
            SyncRankFromCategory();
        }
        else
        {
            CompanyCombo.Text = keep;
            UpdateDepartmentOptions();
        }
        // Statistics are rebuilt here as well, so a category update also refreshes the forecast.
        StatsText.Text = BuildStats();
    }

    /// <summary>Sets the Company, department and rank fields from a mission
    /// (the fields follow the newest mission).</summary>
    public void SuggestForMission(string company, string dept, string rank)
    {
        if (_closed) return;
        if (!CheckAccess()) { Dispatcher.BeginInvoke(() => SuggestForMission(company, dept, rank)); return; }
        // A blank company leaves all three fields untouched.
        if (string.IsNullOrWhiteSpace(company)) return;
        _suppressCascade = true;
        // Adds the company to the list when missing so the combo can hold it as an item;
        // suppression keeps SelectionChanged from running the cascade before the explicit calls
        // below.
        if (!CompanyCombo.Items.Contains(company)) CompanyCombo.Items.Add(company);
        CompanyCombo.Text = company;
        _suppressCascade = false;
        UpdateDepartmentOptions();
        if (!string.IsNullOrWhiteSpace(dept)) DeptCombo.Text = dept;
        UpdateRankOptions();
        // A given rank wins; otherwise the rank is taken from the matching category, if any.
        if (!string.IsNullOrWhiteSpace(rank)) RankCombo.Text = rank;
        else SyncRankFromCategory();
    }

    /// <summary>
    /// Passed to TaxonomyEditor as its callback, so edits there refresh these lists while keeping
    /// the current company text.
    /// </summary>
    public void RefreshTaxonomyDropdowns()
    {
        if (_closed) return;
        if (!CheckAccess()) { Dispatcher.BeginInvoke(RefreshTaxonomyDropdowns); return; }
        var keep = SelectedCompany;
        var companies = _tax.CompanyNames()
            .Concat(_db.GetAll().Select(e => e.Company))
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c)
            .ToList();
        FillCombo(CompanyCombo, companies, keep);
        UpdateDepartmentOptions();
        UpdateRankOptions();
    }

    private void FillCombo(ComboBox combo, IEnumerable<string> items, string keepText)
    {
        // Clearing items and setting Text can raise SelectionChanged, so the cascade is suppressed
        // for the whole refill.
        _suppressCascade = true;
        combo.Items.Clear();
        foreach (var it in items) combo.Items.Add(it);
        combo.Text = keepText;
        _suppressCascade = false;
    }

    private void OpenTaxonomyEditor()
    {
        try
        {
            // Created once and reused on every later call.
            _taxEditor ??= new TaxonomyEditor(_host, _tax, RefreshTaxonomyDropdowns);
            _taxEditor.Show();
        }
        catch (Exception ex)
        {
            _host.LogError("[RepTracker] Failed to open reputation editor", ex);
        }
    }

    private void OpenAnalysis()
    {
        try
        {
            // Replaced only when missing or disposed; otherwise the existing window is shown
            // again.
            if (_analysisWindow is null || _analysisWindow.IsDisposed)
                _analysisWindow = new AnalysisWindow(_host, _db, _gameData);
            _analysisWindow.Show();
        }
        catch (Exception ex)
        {
            _host.LogError("[RepTracker] Failed to open analysis", ex);
        }
    }

    private void OpenSettings()
    {
        // WinForms dialog styled from the host theme; an open instance is reused on reopen.
        try
        {
            // An open settings form is brought forward instead of building a second one.
            if (_settingsForm is { IsDisposed: false })
            {
                _settingsForm.Show();
                _settingsForm.BringToFront();
                return;
            }

            var bg = _host.Theme_Background_Opaque;
            var fg = _host.Theme_Text;
            var accent = _host.Theme_Accent;
            var small = _host.Theme_SmallFont;

            var f = _host.Window.CreateStandardWindow("RepTracker – Settings");
            f.ClientSize = new System.Drawing.Size(560, 340);
            f.MinimumSize = new System.Drawing.Size(560, 340);
            f.TopMost = true;
            f.BackColor = bg;
            f.ForeColor = fg;

            var root = new System.Windows.Forms.FlowLayoutPanel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
                WrapContents = false,
                Padding = new System.Windows.Forms.Padding(14),
                BackColor = bg,
            };

            _pathLabel = new System.Windows.Forms.Label
            {
                AutoSize = true,
                Font = small,
                ForeColor = fg,
                BackColor = bg,
                MaximumSize = new System.Drawing.Size(520, 0),
                Margin = new System.Windows.Forms.Padding(0, 0, 0, 12)
            };

            var btnPickLog = MakeWfButton("Choose Game.log…", small, fg, bg, accent);
            btnPickLog.Click += (_, _) => OnPickLogPath();

            var btnCalibrate = MakeWfButton("Calibrate REP…", small, fg, bg, accent);
            // Settings are hidden before calibration starts.
            btnCalibrate.Click += (_, _) => { _settingsForm?.Hide(); _onCalibrate(); };

            var btnEditCategories = MakeWfButton("Manage reputations…", small, fg, bg, accent);
            btnEditCategories.Click += (_, _) => OpenTaxonomyEditor();

            var btnExport = MakeWfButton("Export as CSV", small, fg, bg, accent);
            btnExport.Click += (_, _) => OnExport();

            // All controls get the same vertical margin; the label's larger bottom gap is restored
            // right after.
            foreach (var c in new System.Windows.Forms.Control[] { _pathLabel, btnPickLog, btnCalibrate, btnEditCategories, btnExport })
            {
                c.Margin = new System.Windows.Forms.Padding(0, 4, 0, 4);
                root.Controls.Add(c);
            }
            _pathLabel.Margin = new System.Windows.Forms.Padding(0, 0, 0, 12);

            f.Controls.Add(root);
            // Stored before UpdatePathLabel, which needs _pathLabel in place to fill in the path
            // text.
            _settingsForm = f;
            UpdatePathLabel();
            f.Show();
            f.BringToFront();
            // Same host call as in Show, made once the form is on screen.
            _host.BlockGameInput(false);
        }
        catch (Exception ex)
        {
            _host.LogError("[RepTracker] Failed to open settings", ex);
        }
    }

    private void UpdatePathLabel()
    {
        if (_pathLabel is null || _pathLabel.IsDisposed) return;
        _pathLabel.Text = $"Log: {_logPath}\n[{(_logFound ? "found" : "NOT found")}]";
        // A log that was not found is shown in orange-red instead of the theme text color.
        _pathLabel.ForeColor = _logFound ? _host.Theme_Text : System.Drawing.Color.OrangeRed;
    }

    private void OnPickLogPath()
    {
        try
        {
            // Filter pairs display names with patterns; the first entry matches only files named
            // exactly Game.log.
            using var dlg = new System.Windows.Forms.OpenFileDialog
            {
                Title = "Select Star Citizen Game.log",
                Filter = "Game.log|Game.log|Log files|*.log|All files|*.*",
                CheckFileExists = true
            };
            // Opens in the folder of the current path only when that folder exists; an invalid
            // path that throws here is caught below.
            var startDir = Path.GetDirectoryName(_logPath);
            if (!string.IsNullOrEmpty(startDir) && Directory.Exists(startDir))
                dlg.InitialDirectory = startDir;
            // Modal; cancel or an empty name changes nothing, and the plugin decides what to do
            // with the chosen file.
            if (dlg.ShowDialog() == WfDialogResult.OK && !string.IsNullOrWhiteSpace(dlg.FileName))
                _onLogPathChosen(dlg.FileName);
        }
        catch (Exception ex)
        {
            _host.LogError("[RepTracker] Log picker failed", ex);
        }
    }

    private void OnExport()
    {
        try
        {
            // Passes null as the target and shows the path returned by the database in the toast.
            var path = _db.ExportCsv(null);
            _host.Window.ShowToast("CSV exported:\n" + path, "RepTracker", NotificationLevel.Success, 6);
        }
        catch (Exception ex)
        {
            _host.LogError("[RepTracker] CSV export failed", ex);
            // On failure the details go to the host log and the user sees only a short error
            // toast.
            _host.Window.ShowToast("CSV export failed. See the log.", "RepTracker", NotificationLevel.Error, 6);
        }
    }

    // ---------------------------------------------------------------------
    // Entry table: edit / delete
    // ---------------------------------------------------------------------
    private void EditSelectedEntry()
    {
        // Ignores a missing selection and rows without an attached entry.
        if (EntryGrid.SelectedItem is EntryRow row && row.Entry is { } e)
            EditEntry(e);
    }

    private void DeleteSelectedEntry()
    {
        if (!(EntryGrid.SelectedItem is EntryRow row) || row.Entry is not { } e) return;
        // Deletion needs a Yes in a modal box owned by this window; anything else aborts.
        var answer = MessageBox.Show(this,
            $"Delete this entry?\n\n{row.Zeit}  {row.Mission}\n{row.Sparte}",
            "RepTracker", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;

        _db.Remove(e);
        // The plugin is notified before the table is rebuilt from the database.
        _onEntryEdited();
        RefreshData();
    }

    // WinForms entry editor: 2-column grid, 8 rows. Combos are editable so
    // free text stays possible; department/rank options are refilled from the
    // taxonomy whenever company/department change.
    private void EditEntry(RepEntry e)
    {
        try
        {
            // Only one editor exists at a time: opening another closes the previous one, along
            // with its unsaved changes.
            if (_editForm is { IsDisposed: false }) _editForm.Close();

            var bg = _host.Theme_Background_Opaque;
            var fg = _host.Theme_Text;
            var accent = _host.Theme_Accent;
            var small = _host.Theme_SmallFont;
            var label = (string t) => new System.Windows.Forms.Label
                { Text = t, AutoSize = true, ForeColor = fg, BackColor = bg, Font = small,
                  Anchor = System.Windows.Forms.AnchorStyles.Left, Margin = new System.Windows.Forms.Padding(0, 8, 6, 0) };
            var box = (string v) => new System.Windows.Forms.TextBox
                { Text = v, Dock = System.Windows.Forms.DockStyle.Fill, BackColor = bg, ForeColor = fg,
                  BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle, Font = small,
                  Margin = new System.Windows.Forms.Padding(0, 4, 0, 4) };
            var combo = (string v) => new System.Windows.Forms.ComboBox
                { Text = v, Dock = System.Windows.Forms.DockStyle.Fill, DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown,
                  BackColor = bg, ForeColor = fg, Font = small, FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                  Margin = new System.Windows.Forms.Padding(0, 4, 0, 4) };

            var f = _host.Window.CreateStandardWindow("Edit entry");
            f.ClientSize = new System.Drawing.Size(720, 560);
            f.MinimumSize = new System.Drawing.Size(720, 560);
            f.TopMost = true;
            f.BackColor = bg;
            f.ForeColor = fg;

            var grid = new System.Windows.Forms.TableLayoutPanel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                ColumnCount = 2, RowCount = 8,
                Padding = new System.Windows.Forms.Padding(16),
                BackColor = bg
            };
            grid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            grid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
            for (int i = 0; i < 8; i++) grid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

            var missionBox = box(e.MissionName);
            // When the entry has no company, its category string is used as the starting text.
            var companyBox = combo(string.IsNullOrWhiteSpace(e.Company) ? e.Category : e.Company);
            foreach (var c in _tax.CompanyNames()) companyBox.Items.Add(c);
            var deptBox = combo(e.Department);
            var rankBox = combo(e.Rank);
            // Dropdown items come from the taxonomy only; refilling keeps the current text.
            void RefillDept()
            {
                var keep = deptBox.Text;
                deptBox.Items.Clear();
                foreach (var d in _tax.DepartmentsFor(companyBox.Text.Trim())) deptBox.Items.Add(d);
                deptBox.Text = keep;
            }
            void RefillRank()
            {
                var keep = rankBox.Text;
                rankBox.Items.Clear();
                foreach (var r in _tax.RanksFor(companyBox.Text.Trim(), deptBox.Text.Trim())) rankBox.Items.Add(r);
                rankBox.Text = keep;
            }
            // Initial fill: departments first, since rank options depend on the department text.
            RefillDept();
            RefillRank();
            // Every company edit refills both lists, and a department edit refills ranks.
            companyBox.TextChanged += (_, _) => { RefillDept(); RefillRank(); };
            deptBox.TextChanged += (_, _) => RefillRank();
            // Filled with current-culture formatting, which may give a comma; Save swaps it for a
            // dot before parsing.
            var deltaBox = box(e.RepPercentDelta.ToString("0.0"));
            var partyBox = box(e.PartySize.ToString());
            var sharedChk = new System.Windows.Forms.CheckBox
                { Checked = e.MissionShared, Text = "Shared mission", AutoSize = true,
                  ForeColor = fg, BackColor = bg, Font = small };

            grid.Controls.Add(label("Mission:"), 0, 0); grid.Controls.Add(missionBox, 1, 0);
            grid.Controls.Add(label("Company:"), 0, 1); grid.Controls.Add(companyBox, 1, 1);
            grid.Controls.Add(label("Dept:"), 0, 2); grid.Controls.Add(deptBox, 1, 2);
            grid.Controls.Add(label("Rank:"), 0, 3); grid.Controls.Add(rankBox, 1, 3);
            grid.Controls.Add(label("Delta %:"), 0, 4); grid.Controls.Add(deltaBox, 1, 4);
            grid.Controls.Add(label("Party size:"), 0, 5); grid.Controls.Add(partyBox, 1, 5);
            grid.Controls.Add(label(""), 0, 6); grid.Controls.Add(sharedChk, 1, 6);
            var saveBtn = MakeWfButton("Save", small, fg, bg, accent);
            // Changes the RepEntry in place, then persists the whole database through _db.Save.
            saveBtn.Click += (_, _) =>
            {
                e.MissionName = missionBox.Text.Trim();
                e.Company = companyBox.Text.Trim();
                e.Department = deptBox.Text.Trim();
                // Category is rebuilt from the edited company and department, e.g. "A" and ""
                // gives "A".
                e.Category = Compose(e.Company, e.Department); // propagated field kept in sync
                e.Rank = rankBox.Text.Trim();
                // Invariant parse after the comma swap: "1,5" and "1.5" both become 1.5. An
                // invalid value keeps the old delta.
                if (float.TryParse(deltaBox.Text.Replace(',', '.'),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var d))
                {
                    e.RepPercentDelta = d;
                    // A hand-entered delta counts as measured, so the entry enters BuildStats
                    // forecasts and shows "OK" in the table.
                    e.OcrSuccess = true;
                }
                // Values below 1 or non-numbers leave party size and InParty unchanged; otherwise
                // InParty is true only for 2 or more.
                if (int.TryParse(partyBox.Text.Trim(), out var ps) && ps >= 1)
                {
                    e.PartySize = ps;
                    e.InParty = ps > 1;
                }
                e.MissionShared = sharedChk.Checked;
                _db.Save();
                _onEntryEdited();
                _host.Window.ShowToast("Entry saved.", "RepTracker", NotificationLevel.Success, 4);
                f.Close();
            };
            grid.Controls.Add(label(""), 0, 7); grid.Controls.Add(saveBtn, 1, 7);

            f.Controls.Add(grid);
            _editForm = f;
            f.Show();
            f.BringToFront();
            _host.BlockGameInput(false);
        }
        catch (Exception ex)
        {
            _host.LogError("[RepTracker] Failed to edit entry", ex);
        }
    }

    /// <summary>WinForms button styled with the host theme.</summary>
    internal static System.Windows.Forms.Button MakeWfButton(string text, System.Drawing.Font font,
        System.Drawing.Color fg, System.Drawing.Color bg, System.Drawing.Color accent)
    {
        // Flat button, sized to its text, using the colors and font passed in.
        var b = new System.Windows.Forms.Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
            ForeColor = fg,
            BackColor = bg,
        };
        b.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        b.Font = font;
        b.Margin = new System.Windows.Forms.Padding(3);
        b.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
        // The border is drawn in the accent color.
        b.FlatAppearance.BorderColor = accent;
        return b;
    }

    // --- row view model + statics ---

    /// <summary>Row for the last-missions table (Zeit/Mission/Sparte/Delta/Party/Gemessen columns).</summary>
    public sealed class EntryRow
    {
        /// <summary>
        /// Source entry that the edit and delete actions act on; the display columns are built from
        /// it.
        /// </summary>
        public RepEntry? Entry { get; set; }
        public string Zeit { get; set; } = "";
        public string Mission { get; set; } = "";
        public string Sparte { get; set; } = "";
        public string Delta { get; set; } = "";
        public string Party { get; set; } = "";
        public string Gemessen { get; set; } = "";
        /// <summary>
        /// Plain properties with no change notification, so the table updates only when RefreshData
        /// rebuilds the rows.
        /// </summary>
        public Brush DeltaBrush { get; set; } = DimBrush;
    }

    /// <summary>
    /// Shared brushes, chosen in RefreshData for gains, losses and unmeasured deltas.
    /// </summary>
    private static readonly Brush PosBrush = new SolidColorBrush(WpfColor.FromRgb(91, 217, 138));
    private static readonly Brush NegBrush = new SolidColorBrush(WpfColor.FromRgb(255, 107, 107));
    private static readonly Brush DimBrush = new SolidColorBrush(WpfColor.FromRgb(159, 178, 196));

    /// <summary>
    /// Null or empty gives "". A longer string keeps max-1 characters plus an ellipsis, so "abcdef"
    /// with max 4 gives "abc…".
    /// </summary>
    private static string Trunc(string s, int max)
        => string.IsNullOrEmpty(s) ? "" : s.Length > max ? s[..(max - 1)] + "…" : s;
}
