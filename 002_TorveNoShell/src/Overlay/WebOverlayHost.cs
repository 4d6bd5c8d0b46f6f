using System;
using System.Windows;
using System.Windows.Media;
using App.Configuration;
using App.Windowing;
using Microsoft.Web.WebView2.Wpf;
using TorveNo.Shell.Core.Overlay;

namespace TorveNo.Shell.Overlay;

/// <summary>
/// The in-game overlay: a topmost, transparent window showing the web interface's overlay page for
/// a mode. Show and Hide may be called from any thread; the window lives on the UI thread.
/// </summary>
public sealed class WebOverlayHost : IOverlayHost
{
    private readonly ShellSettings _settings;
    private readonly GameInstall _install;
    private readonly ILogSink _log;
    private Window? _window;
    private WebView2? _view;
    private string? _mode;

    public WebOverlayHost(ShellSettings settings, GameInstall install, ILogSink log)
    {
        _settings = settings;
        _install = install;
        _log = log;
    }

    /// <summary>
    /// Returns as soon as the work is queued. Failures inside are logged and never reach the
    /// caller.
    /// </summary>
    public void Show(string mode) => Application.Current.Dispatcher.InvokeAsync(async () =>
    {
        try
        {
            // The window and view are built once and then reused by later calls.
            if (_window is null || _view is null)
            {
                _view = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.Transparent };
                _window = new Window
                {
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    Topmost = true,
                    ShowInTaskbar = false,
                    ShowActivated = false,
                    WindowState = WindowState.Maximized,
                    Content = _view,
                };
            }

            _window.Show();
            // The page is reloaded only when the mode changes; showing the same mode again keeps
            // the loaded page.
            if (_mode != mode)
            {
                var page = await ShellWeb.ConfigureAsync(_view, _settings, _install);
                _view.CoreWebView2.Navigate(page + "/overlay/" + Uri.EscapeDataString(mode));
                // Set only after navigation, so a failed configure lets the next Show try again.
                _mode = mode;
            }
        }
        catch (Exception ex)
        {
            _log.WriteError("The overlay could not be shown: " + ex.Message, ex);
        }
    });

    /// <summary>
    /// Does nothing if the overlay was never shown.
    /// </summary>
    public void Hide() => Application.Current.Dispatcher.InvokeAsync(() => _window?.Hide());
}
