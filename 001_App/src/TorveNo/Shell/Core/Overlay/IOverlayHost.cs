namespace TorveNo.Shell.Core.Overlay;

/// <summary>
/// Abstraction over "show + hide the floating overlay window" so the tray (non-UI, injectable) can drive
/// the WPF window (UI, main-thread-sensitive) without a reference cycle. Implementations are responsible
/// for UI-thread dispatching — callers invoke this from the tray's event loop.
/// </summary>
public interface IOverlayHost
{
    /// <summary>
    /// Shows / reconfigures the overlay for the given mode. Safe to call repeatedly; idempotent if the
    /// requested mode + data is already displayed.
    /// </summary>
    /// <param name="mode">"find-opponent" during find+download, "in-game" during spawn+play.</param>
    void Show(string mode);

    /// <summary>Hides / destroys the overlay window.</summary>
    void Hide();
}
