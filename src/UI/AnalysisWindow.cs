using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RepTracker.Services;
using SCOverlay.API;

namespace RepTracker.UI;

/// <summary>
/// "Analysis": one row per mission over the completed, measured entries — runs, average
/// gain, average full share (gain × party size), the published reward and the share of the
/// rank bar that reward should fill — below a line on the game data that was found.
/// </summary>
public sealed class AnalysisWindow
{
    private readonly IAddonHost _host;
    private readonly RepDatabase _db;
    private readonly GameRepData _gameData;
    private readonly Form _form;
    private readonly Label _gameLine;
    private readonly ListView _list;

    public bool IsDisposed => _form.IsDisposed;

    public AnalysisWindow(IAddonHost host, RepDatabase db, GameRepData gameData)
    {
        _host = host;
        _db = db;
        _gameData = gameData;

        var bg = host.Theme_Background_Opaque;
        var fg = host.Theme_Text;
        var small = host.Theme_SmallFont;

        _form = host.Window.CreateStandardWindow("RepTracker – Analysis");
        _form.ClientSize = new Size(820, 440);
        _form.MinimumSize = new Size(560, 300);
        _form.TopMost = true;
        _form.BackColor = bg;
        _form.ForeColor = fg;

        // A zero height in MaximumSize lets the AutoSize label wrap at 800 px instead of growing
        // wider.
        _gameLine = new Label
        {
            Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(800, 0), Padding = new Padding(8),
            ForeColor = fg, BackColor = bg, Font = small,
        };
        _list = new ListView
        {
            Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = false,
            BackColor = bg, ForeColor = fg, Font = small, BorderStyle = BorderStyle.None,
        };
        _list.Columns.Add("Mission", 260);
        _list.Columns.Add("Runs", 50, HorizontalAlignment.Right);
        _list.Columns.Add("Ø Δ%", 70, HorizontalAlignment.Right);
        _list.Columns.Add("Ø full %", 80, HorizontalAlignment.Right);
        _list.Columns.Add("Reward XP", 90, HorizontalAlignment.Right);
        _list.Columns.Add("Expected % of rank", 130, HorizontalAlignment.Right);

        // The Fill list is added before the Top label: docking lays out the last-added control
        // first. Reversed, the list would sit under the label.
        _form.Controls.Add(_list);
        _form.Controls.Add(_gameLine);
    }

    public void Show()
    {
        Reload();
        _form.Show();
        _form.BringToFront();
        _host.BlockGameInput(false);
    }

    public void Close()
    {
        if (!_form.IsDisposed) _form.Close();
    }

    private void Reload()
    {
        var ladder = _gameData.Ladder();
        // The "no game data" line shows only when neither missions nor a ladder were found.
        _gameLine.Text = _gameData.MissionCount == 0 && ladder.Count == 0
            ? "No game data found (global.ini with reputation XP)."
            : $"Game data: {_gameData.MissionCount} missions · Ladder: "
              + string.Join(" → ", ladder.Select(s => $"{s.Rank} ({s.Xp})"));

        _list.BeginUpdate();
        _list.Items.Clear();
        // GetAll is newest first, so g.First() is a mission's newest run and gives its rank.
        var groups = _db.GetAll()
            .Where(e => e.OcrSuccess && e.CompletionType == "Complete")
            .GroupBy(e => e.MissionName, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);
        // Rows cover only measured, completed runs; withdrawn runs and failed readings are left
        // out. Names are grouped ignoring case.
        foreach (var g in groups)
        {
            var newest = g.First();
            // The newest positive recorded reward wins. Game data is asked only when no run has
            // one.
            int reward = g.Select(e => e.ExpectedRepPoints).FirstOrDefault(p => p > 0);
            if (reward <= 0) _gameData.TryGetMissionPoints(g.Key, out reward);
            // Share of the held rank's window: 1250 XP at Covalex Standing, Contractor (2200 →
            // 5800), gives 1250 / 3600 = 34.7%. A top or unknown rank gives "—".
            var share = reward > 0 && RankReference.TryGetWindow(
                    RankData.RanksFor(newest.Company, newest.Department), newest.Rank, out var startXp, out var nextXp)
                ? $"{100.0 * reward / (nextXp - startXp):0.0}%"
                : "—";
            _list.Items.Add(new ListViewItem(new[]
            {
                string.IsNullOrWhiteSpace(g.Key) ? "(no name)" : g.Key,
                g.Count().ToString(),
                $"{g.Average(e => e.RepPercentDelta):+0.0;-0.0;0.0}",
                $"{g.Average(e => e.MissionRepFull):0.0}",
                reward > 0 ? reward.ToString() : "—",
                share,
            }));
        }
        _list.EndUpdate();
    }
}
