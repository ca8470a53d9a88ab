// Stand-in for the overlay host program: a plain IAddonHost that lets the addon run. It logs to
// the console, makes plain forms and toasts, themes them like the overlay window and takes its
// screenshots from the primary screen. It blocks no game input and has no Nyx theme.
using SCOverlay.API;

namespace OverlayHost;

internal sealed class StandInHost : IAddonHost, IWindowService
{
    public INyxService? Nyx => null;
    public IWindowService Window => this;

    // The overlay window's colours (RepTrackerWpfWindow.xaml).
    public Color Theme_Background_Opaque { get; } = Color.FromArgb(0x14, 0x1A, 0x22);
    public Color Theme_Text { get; } = Color.FromArgb(0xE6, 0xED, 0xF3);
    public Color Theme_Accent { get; } = Color.FromArgb(0x9F, 0xB2, 0xC4);
    public Font Theme_SmallFont { get; } = new("Segoe UI", 9f);

    public void Log(string message) => Console.WriteLine(message);

    public void LogError(string message, Exception? ex) =>
        Console.Error.WriteLine(ex == null ? message : $"{message}: {ex}");

    public void BlockGameInput(bool block) =>
        Console.WriteLine($"[Host] BlockGameInput({block}): would {(block ? "keep input from" : "pass input to")} the game.");

    public Task<Image?> CaptureScreenAsync()
    {
        var bounds = Screen.PrimaryScreen?.Bounds ?? Rectangle.Empty;
        if (bounds.IsEmpty) return Task.FromResult<Image?>(null);
        var shot = new Bitmap(bounds.Width, bounds.Height);
        using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        return Task.FromResult<Image?>(shot);
    }

    public Form CreateStandardWindow(string title) =>
        new() { Text = title, StartPosition = FormStartPosition.CenterScreen };

    public void ShowToast(string message, string title, NotificationLevel level, int seconds)
    {
        var toast = new Form
        {
            Text = $"{title} ({level})",
            TopMost = true,
            ShowInTaskbar = false,
            FormBorderStyle = FormBorderStyle.FixedToolWindow,
            StartPosition = FormStartPosition.Manual,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Theme_Background_Opaque,
            ForeColor = level == NotificationLevel.Error ? Color.OrangeRed : Theme_Text,
            Font = Theme_SmallFont,
        };
        toast.Controls.Add(new Label { Text = message, AutoSize = true, Padding = new Padding(12) });
        var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 800, 600);
        toast.Location = new Point(area.Right - 360, area.Bottom - 140);
        var timer = new System.Windows.Forms.Timer { Interval = Math.Max(1, seconds) * 1000 };
        timer.Tick += (_, _) => { timer.Dispose(); toast.Close(); };
        toast.Show();
        timer.Start();
    }
}
