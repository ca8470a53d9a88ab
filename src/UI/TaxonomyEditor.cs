using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RepTracker.Services;
using SCOverlay.API;

namespace RepTracker.UI;

/// <summary>
/// "Manage reputations…": WinForms editor of the company → department → rank list in
/// <see cref="TaxonomyStore"/>. Every change reloads the lists from the store and runs
/// onChanged (the overlay's dropdown refresh). Show() rebuilds the form once it was closed.
/// </summary>
public sealed class TaxonomyEditor
{
    private readonly IAddonHost _host;
    private readonly TaxonomyStore _tax;
    private readonly Action _onChanged;

    private Form? _form;
    private ListBox _companies = null!;
    private ListBox _departments = null!;
    private TextBox _ranks = null!;
    private TextBox _nameBox = null!;
    /// <summary>
    /// Set while Reload rewrites the lists. Clearing and reselecting items fires
    /// SelectedIndexChanged, and the handlers skip it so they don't reload again from half-built
    /// selections.
    /// </summary>
    private bool _reloading;

    public TaxonomyEditor(IAddonHost host, TaxonomyStore tax, Action onChanged)
    {
        _host = host;
        _tax = tax;
        _onChanged = onChanged;
    }

    /// <summary>
    /// Empty when nothing is selected.
    /// </summary>
    private string SelectedCompany => _companies.SelectedItem as string ?? "";
    private string SelectedDepartment => _departments.SelectedItem as string ?? "";

    public void Show()
    {
        if (_form is null || _form.IsDisposed) Build();
        // After a rebuild the new lists are empty, so nothing is preselected. A form that is still
        // alive keeps its selection.
        Reload(SelectedCompany, SelectedDepartment);
        _form!.Show();
        _form.BringToFront();
        _host.BlockGameInput(false);
    }

    public void Close()
    {
        if (_form is { IsDisposed: false }) _form.Close();
    }

    private void Build()
    {
        var bg = _host.Theme_Background_Opaque;
        var fg = _host.Theme_Text;
        var accent = _host.Theme_Accent;
        var small = _host.Theme_SmallFont;
        Button Btn(string text, Action onClick)
        {
            var b = RepTrackerWpfWindow.MakeWfButton(text, small, fg, bg, accent);
            b.Click += (_, _) => onClick();
            return b;
        }
        Label Caption(string text) => new Label
            { Text = text, AutoSize = true, ForeColor = fg, BackColor = bg, Font = small, Margin = new Padding(0, 6, 0, 2) };
        FlowLayoutPanel Row(params Control[] controls)
        {
            var p = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, BackColor = bg, WrapContents = true };
            p.Controls.AddRange(controls);
            return p;
        }

        var f = _host.Window.CreateStandardWindow("RepTracker – Manage reputations");
        f.ClientSize = new Size(760, 480);
        f.MinimumSize = new Size(640, 400);
        f.TopMost = true;
        f.BackColor = bg;
        f.ForeColor = fg;

        _companies = new ListBox { Dock = DockStyle.Fill, BackColor = bg, ForeColor = fg, Font = small, IntegralHeight = false };
        _departments = new ListBox { Dock = DockStyle.Fill, BackColor = bg, ForeColor = fg, Font = small, IntegralHeight = false };
        _ranks = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true,
            BackColor = bg, ForeColor = fg, Font = small, BorderStyle = BorderStyle.FixedSingle,
        };
        _nameBox = new TextBox { Width = 300, BackColor = bg, ForeColor = fg, Font = small, BorderStyle = BorderStyle.FixedSingle };
        // Picking another company clears the department choice.
        _companies.SelectedIndexChanged += (_, _) => { if (!_reloading) Reload(SelectedCompany, ""); };
        _departments.SelectedIndexChanged += (_, _) => { if (!_reloading) Reload(SelectedCompany, SelectedDepartment); };

        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4, Padding = new Padding(12), BackColor = bg };
        for (int i = 0; i < 3; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Only the list row stretches; captions and button rows keep their natural height.
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        grid.Controls.Add(Caption("Companies"), 0, 0);
        grid.Controls.Add(Caption("Departments"), 1, 0);
        grid.Controls.Add(Caption("Ranks (one a line, lowest first)"), 2, 0);
        grid.Controls.Add(_companies, 0, 1);
        grid.Controls.Add(_departments, 1, 1);
        grid.Controls.Add(_ranks, 2, 1);
        // The name box is read at click time. After a change the typed name is reselected; Remove
        // selects nothing.
        grid.Controls.Add(Row(
            Btn("+ New", () => Change(() => _tax.AddCompany(_nameBox.Text), _nameBox.Text, "")),
            Btn("Rename", () => Change(() => _tax.RenameCompany(SelectedCompany, _nameBox.Text), _nameBox.Text, "")),
            Btn("Remove", () => Change(() => _tax.RemoveCompany(SelectedCompany), "", ""))), 0, 2);
        grid.Controls.Add(Row(
            Btn("+ New", () => Change(() => _tax.AddDepartment(SelectedCompany, _nameBox.Text), SelectedCompany, _nameBox.Text)),
            Btn("Rename", () => Change(() => _tax.RenameDepartment(SelectedCompany, SelectedDepartment, _nameBox.Text), SelectedCompany, _nameBox.Text)),
            Btn("Remove", () => Change(() => _tax.RemoveDepartment(SelectedCompany, SelectedDepartment), SelectedCompany, ""))), 1, 2);
        grid.Controls.Add(Row(
            Btn("Save ranks", () => Change(() => _tax.SetRanks(SelectedCompany, SelectedDepartment, _ranks.Lines), SelectedCompany, SelectedDepartment))), 2, 2);
        var bottom = Row(Caption("Name:"), _nameBox, Btn("Reset to defaults", ResetToDefaults));
        grid.Controls.Add(bottom, 0, 3);
        grid.SetColumnSpan(bottom, 3);

        f.Controls.Add(grid);
        _form = f;
    }

    private void ResetToDefaults()
    {
        // Asks first, because the reset replaces every company, department and rank.
        var answer = MessageBox.Show(_form, "Replace the whole list with the built-in companies, departments and ranks?",
            "RepTracker", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (answer == DialogResult.Yes) Change(_tax.ResetToDefaults, "", "");
    }

    /// <summary>Runs one store mutation, reloads the lists (selecting the given names where they
    /// exist) and tells the overlay.</summary>
    private void Change(Action mutate, string company, string department)
    {
        // On an exception the lists are not reloaded and onChanged does not run.
        try
        {
            mutate();
            // Names are trimmed here and matched ignoring case in Reload, so the store's own
            // spelling ends up selected.
            Reload(company.Trim(), department.Trim());
            _onChanged();
        }
        catch (Exception ex)
        {
            _host.LogError("[RepTracker] Reputation list change failed", ex);
        }
    }

    private void Reload(string company, string department)
    {
        _reloading = true;
        try
        {
            var snapshot = _tax.Snapshot();
            _companies.Items.Clear();
            foreach (var c in snapshot) _companies.Items.Add(c.Name);
            // A company that no longer exists leaves both lists unselected and the ranks box
            // empty.
            var co = snapshot.FirstOrDefault(c => string.Equals(c.Name, company, StringComparison.OrdinalIgnoreCase));
            // Setting null clears the selection.
            _companies.SelectedItem = co?.Name;

            _departments.Items.Clear();
            foreach (var d in co?.Departments ?? new()) _departments.Items.Add(d.Name);
            var dept = co?.Departments.FirstOrDefault(d => string.Equals(d.Name, department, StringComparison.OrdinalIgnoreCase));
            _departments.SelectedItem = dept?.Name;

            _ranks.Lines = dept?.Ranks.ToArray() ?? Array.Empty<string>();
        }
        finally { _reloading = false; }
    }
}
