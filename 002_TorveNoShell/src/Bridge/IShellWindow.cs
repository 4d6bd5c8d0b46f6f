/*
 * Declares window operations (minimize, maximize toggle, close, drag, resize), two awaitable
 * update calls, and a string state query.
 */
using System.Threading.Tasks;

namespace TorveNo.Shell.Bridge;

public interface IShellWindow
{
    void Minimize();
    void ToggleMaximize();
    void CloseWindow();
    void BeginDrag();
    void SetSize(double width, double height);
    Task ForceUpdateAsync();
    Task CheckForUpdatesNowAsync();
    string GetState();
}
