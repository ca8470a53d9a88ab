// Stand-in for the overlay host's API (SCOverlay.API): the contract of an addon the host loads.
namespace SCOverlay.API;

public interface IAddon
{
    string Name { get; }
    void Initialize(IAddonHost host);
    /// <summary>The host's hotkey or menu: shows or hides the addon's window.</summary>
    void Toggle();
    void Shutdown();
}

public enum NotificationLevel
{
    Success,
    Warning,
    Error,
}
