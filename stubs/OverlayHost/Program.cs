// Stand-in for the overlay host program, which can't be had here: it loads the addon the way its
// users start it and does its part, no more. Windows only.
using System.Windows.Forms.Integration;
using RepTracker;

namespace OverlayHost;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        // Lets the addon's modeless WinForms dialogs take keyboard input inside the WPF loop.
        WindowsFormsHost.EnableWindowsFormsInterop();

        var host = new StandInHost();
        var addon = new RepTrackerPlugin();
        addon.Initialize(host);
        addon.Toggle();

        // The host window; its button does what the host's hotkey does.
        var hostWindow = new Form
        {
            Text = "Overlay host (stand-in) – " + addon.Name,
            ClientSize = new Size(320, 60),
            BackColor = host.Theme_Background_Opaque,
            ForeColor = host.Theme_Text,
            Font = host.Theme_SmallFont,
        };
        var toggle = new Button { Text = "Toggle", Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat };
        toggle.Click += (_, _) => addon.Toggle();
        hostWindow.Controls.Add(toggle);
        hostWindow.FormClosed += (_, _) =>
        {
            addon.Shutdown();
            app.Shutdown();
        };
        hostWindow.Show();
        app.Run();
    }
}
