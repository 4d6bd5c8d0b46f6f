namespace TorveNo.Shell.Core.Overlay;

/// <summary>
/// The overlay host used when the shell is given none: there is no window to show or hide.
/// </summary>
public sealed class NullOverlayHost : IOverlayHost
{
    public void Show(string mode)
    {
    }

    public void Hide()
    {
    }
}
