using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using App.Configuration;
using App.Services;
using App.Telemetry;
using Microsoft.Web.WebView2.Core;
using TorveNo.Shell.Bridge;
using TorveNo.Shell.Core.Contracts;
using TorveNo.Shell.Overlay;

namespace TorveNo.Shell;

/// <summary>
/// The launcher's window: it hosts the web interface and carries out what the page asks of the
/// shell. The page posts {"id", "call", "args"} and gets back {"id", "result"} or {"id", "error"};
/// each call is a thin hand-over to a service of the context.
/// </summary>
public partial class MainWindow : Window, IShellWindow
{
    private readonly ShellContext _context;
    private string _pageBase = string.Empty;
    private readonly PendingPlan? _failedUpdate;

    public MainWindow(ShellContext context)
    {
        _context = context;
        // The report 003 leaves when it gives up on an update is read once, logged, and kept for the page.
        _failedUpdate = context.Updates.TakeFailedUpdateReport();
        InitializeComponent();

        // The size and minimums come from the settings before the window is first shown.
        var window = context.Settings.Window;
        Width = window.Width;
        Height = window.Height;
        MinWidth = window.MinWidth;
        MinHeight = window.MinHeight;
        if (window.Borderless)
        {
            WindowStyle = WindowStyle.None;
        }

        WindowState = window.StartMaximized ? WindowState.Maximized : WindowState.Normal;
        // Fullscreen depends on the window state. It is worked out again on every state change,
        // and once now for the starting state.
        StateChanged += (_, _) => ApplyFullscreen();
        ApplyFullscreen();
        // The interface opens once the window has loaded. Its failures are caught inside
        // OpenInterfaceAsync, because this handler is async void.
        Loaded += async (_, _) => await OpenInterfaceAsync();
    }

    private async Task OpenInterfaceAsync()
    {
        try
        {
            _pageBase = await ShellWeb.ConfigureAsync(View, _context.Settings, _context.Install);
            // The handler is attached before navigating, so messages from the first page load are
            // not missed.
            View.CoreWebView2.WebMessageReceived += OnWebMessage;
            View.CoreWebView2.Navigate(_pageBase + "/");
        }
        catch (Exception ex)
        {
            // A failure is only logged; the window stays open without the page.
            _context.Log.WriteError("The web interface could not be opened: " + ex.Message, ex);
        }
    }

    /// <summary>Maximised and borderless, the window covers the taskbar when the settings ask for it.</summary>
    private void ApplyFullscreen() =>
        Topmost = WindowState == WindowState.Maximized && WindowStyle == WindowStyle.None && _context.Settings.Window.FullscreenOnMaximize;

    public void Minimize() => WindowState = WindowState.Minimized;

    public void ToggleMaximize() =>
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    public void CloseWindow() => Close();

    public void BeginDrag()
    {
        if (Mouse.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    public void SetSize(double width, double height)
    {
        // The requested size never goes below the minimums; larger values are not capped.
        Width = Math.Max(width, MinWidth);
        Height = Math.Max(height, MinHeight);
    }

    /// <summary>Installs the update that is staged, or the one a check stages now.</summary>
    public async Task ForceUpdateAsync()
    {
        // A valid staged update is used without contacting the release channel. Otherwise the
        // check's staging path is used, and it may be null.
        var staged = _context.Updates.FindValidStagedDirectory()
            ?? (await _context.Updates.CheckForUpdateAsync()).StagingPath;
        HandOverToUpdater(staged);
    }

    /// <summary>Checks the release channel now; a staged update is handed over to the updater.</summary>
    public async Task CheckForUpdatesNowAsync()
    {
        var result = await _context.Updates.CheckForUpdateAsync();
        HandOverToUpdater(result.StagingPath);
    }

    /// <summary>The updater replaces the shell's files once the shell has exited.</summary>
    private void HandOverToUpdater(string? staged)
    {
        // The shell shuts down only when the updater started. With nothing staged, or when the
        // updater could not be launched, the shell keeps running.
        if (staged is not null && _context.Updates.LaunchUpdater(staged))
        {
            Application.Current.Shutdown();
        }
    }

    public string GetState() => new JsonObject
    {
        ["maximized"] = WindowState == WindowState.Maximized,
        ["minimized"] = WindowState == WindowState.Minimized,
        ["width"] = ActualWidth,
        ["height"] = ActualHeight,
        ["version"] = _context.Settings.ClientVersion,
    }.ToJsonString();

    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from other origins are logged and dropped without any reply.
        if (!ShellWeb.IsAllowedOrigin(e.Source, _pageBase, _context.Settings))
        {
            _context.Log.WriteWarning("A page call from " + e.Source + " was refused.");
            return;
        }

        JsonNode? id = null;
        var reply = new JsonObject();
        try
        {
            var message = JsonNode.Parse(e.WebMessageAsJson)!.AsObject();
            // The id is cloned because a JSON node can belong to only one tree. It is echoed back
            // so the page can match the reply to its call.
            id = message["id"]?.DeepClone();
            // Missing or non-object args become an empty object, so calls that take no arguments
            // still work.
            var args = message["args"] as JsonObject ?? new JsonObject();
            var result = await CallAsync(message["call"]!.GetValue<string>(), args);
            reply["result"] = result is null ? null : JsonSerializer.SerializeToNode(result, result.GetType(), PlatformJson.Options);
        }
        catch (Exception ex)
        {
            // Any failure becomes an error reply carrying the exception's message. This includes
            // bad JSON, a missing call field and an unknown call.
            reply["error"] = ex.Message;
        }

        // id is set after the try, so a failed call still answers with whatever id was read. It is
        // null if parsing failed first.
        reply["id"] = id;
        View.CoreWebView2.PostWebMessageAsJson(reply.ToJsonString());
    }

    /// <summary>
    /// Throws on a missing or malformed id; OnWebMessage turns that into an error reply.
    /// </summary>
    private static Guid IdOf(JsonObject args, string name) => Guid.Parse(args[name]!.GetValue<string>());

    /// <summary>One page call: the window's own operations, then the jobs of the services.</summary>
    private async Task<object?> CallAsync(string call, JsonObject args)
    {
        switch (call)
        {
            case "minimize": Minimize(); return null;
            case "toggleMaximize": ToggleMaximize(); return null;
            case "close": CloseWindow(); return null;
            case "beginDrag": BeginDrag(); return null;
            case "setSize": SetSize(args["width"]!.GetValue<double>(), args["height"]!.GetValue<double>()); return null;
            // Parsed back into a node so the reply carries an object rather than a string.
            case "getState": return JsonNode.Parse(GetState());
            case "forceUpdate": await ForceUpdateAsync(); return null;
            case "checkForUpdates": await CheckForUpdatesNowAsync(); return null;
            case "setToken":
                _context.Tokens.SetToken(args["token"]!.GetValue<string>());
                // The upload is not awaited; the call returns as soon as the token is stored.
                _ = _context.ReportUploader.SendWithRetryAsync();
                return null;
            case "failedUpdate": return _failedUpdate;
            case "checkVersion": return await _context.Api.CheckVersionAsync(_context.HashCache.BuildReport(_context.Install, _context.MachineId, _context.Settings.ClientVersion));
            // observer defaults to false when the page leaves it out.
            case "playMatch": return await _context.Matches.RunSpawnAsync(IdOf(args, "matchId"), args["observer"]?.GetValue<bool>() ?? false);
            case "spectate": return await _context.SpawnService.SpawnAsync(IdOf(args, "matchId"));
            case "watchReplay": return await _context.GameSpawner.SpawnReplayAsync(IdOf(args, "sessionId"), IdOf(args, "artifactId"));
            case "verifyGame": return await _context.IntegrityChecker.VerifyAsync();
            // Without "only", null is passed on. With it, every array entry must be a string.
            case "repairGame": return await _context.IntegrityChecker.RepairAsync(args["only"]?.AsArray().Select(path => path!.GetValue<string>()).ToList());
            case "checkNetwork":
                // An empty STUN server list is passed as null rather than as an empty list.
                return await _context.ConnectionPlanner.ProbeAsync(_context.Settings.StunServers.Select(HostEndpoint.Parse).ToList() is { Count: > 0 } stuns ? stuns : null);
            case "sendSupportReport":
                return await _context.ReportUploader.SubmitAsync(new DiagnosticReport
                {
                    Description = args["description"]?.GetValue<string>(),
                    ClientVersion = _context.Settings.ClientVersion,
                });
            case "pendingResults": return _context.PendingResults.GetByAccount(_context.Tokens.UserId, _context.Tokens.SessionId);
            case "flushResults": _context.PendingResults.RequestFlush(); return null;
            default: throw new NotSupportedException("No such shell call: " + call);
        }
    }
}
