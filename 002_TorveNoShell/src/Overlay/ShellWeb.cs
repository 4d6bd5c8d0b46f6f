using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using App.Configuration;
using App.Windowing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace TorveNo.Shell.Overlay;

/// <summary>
/// Points a WebView2 at the launcher's web interface: the configured spa_url, or the local web root
/// served under virtual_host (and the game's maps folder under maps_virtual_host).
/// </summary>
internal static class ShellWeb
{
    public static async Task<string> ConfigureAsync(WebView2 view, ShellSettings settings, GameInstall install)
    {
        await view.EnsureCoreWebView2Async().ConfigureAwait(true);
        CoreWebView2 core = view.CoreWebView2;
        core.Settings.AreDevToolsEnabled = settings.DeveloperTools;
        core.Settings.AreDefaultContextMenusEnabled = settings.DeveloperTools;

        if (!string.IsNullOrWhiteSpace(settings.SpaUrl))
        {
            return settings.SpaUrl.TrimEnd('/');
        }

        var webRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, settings.LocalWebRoot));
        core.SetVirtualHostNameToFolderMapping(settings.VirtualHost, webRoot, CoreWebView2HostResourceAccessKind.Allow);
        core.SetVirtualHostNameToFolderMapping(settings.MapsVirtualHost, install.MapsPath(), CoreWebView2HostResourceAccessKind.Allow);
        return "https://" + settings.VirtualHost;
    }

    /// <summary>The page origins allowed to call into the shell: the interface's own and the configured extras.</summary>
    public static bool IsAllowedOrigin(string source, string pageBase, ShellSettings settings)
    {
        var origin = new Uri(source).GetLeftPart(UriPartial.Authority);
        return string.Equals(origin, new Uri(pageBase).GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)
            || settings.AdditionalAllowedOrigins.Any(allowed => string.Equals(origin, allowed.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
    }
}
