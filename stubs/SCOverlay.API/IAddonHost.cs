// Stand-in for the overlay host's API (SCOverlay.API): only the members the addon calls.
// The real host program implements these; stubs/OverlayHost has a plain stand-in of it.
using System.Drawing;
using System.Windows.Forms;

namespace SCOverlay.API;

/// <summary>What the overlay host hands an addon in <see cref="IAddon.Initialize"/>.</summary>
public interface IAddonHost
{
    /// <summary>The host's Nyx theme service; null when the host has none.</summary>
    INyxService? Nyx { get; }
    IWindowService Window { get; }

    void Log(string message);
    void LogError(string message, Exception? ex);
    /// <summary>Whether keyboard and mouse input goes to the overlay instead of the game.</summary>
    void BlockGameInput(bool block);
    /// <summary>A screenshot of the game's screen, or null when none could be taken.</summary>
    Task<Image?> CaptureScreenAsync();

    Color Theme_Background_Opaque { get; }
    Color Theme_Text { get; }
    Color Theme_Accent { get; }
    Font Theme_SmallFont { get; }
}

/// <summary>The host's shared WPF theme.</summary>
public interface INyxService
{
    /// <summary>A System.Windows.ResourceDictionary with the theme's keys.</summary>
    object? SharedResourceDictionary { get; }
}

/// <summary>Windows and notifications made by the host.</summary>
public interface IWindowService
{
    Form CreateStandardWindow(string title);
    void ShowToast(string message, string title, NotificationLevel level, int seconds);
}
