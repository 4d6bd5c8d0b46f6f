/*
 * Shell configuration, read from a JSON file whose snake_case keys are mapped by JsonPropertyName.
 * Settings the file leaves out keep their field-initializer defaults, and selected values can then
 * be overridden by environment variables. Load runs that override step after reading the file, and
 * the step also runs when no file exists. ClientVersion prefers the running assembly's own version
 * over any configured value. WindowSettings supplies the nested window size and mode options.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TorveNo.Shell.Core.Contracts;

namespace App.Configuration;

public sealed class ShellSettings
{
    /// <summary>
    /// Read once, when the type is first used, and shared by every instance.
    /// </summary>
    private static readonly string? assemblyVersion = ReadAssemblyVersion();

    private static string? ReadAssemblyVersion()
    {
        try
        {
            var entry = System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly();
            var fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(entry.Location).FileVersion;
            var raw = fileVersion ?? entry.GetName().Version?.ToString();
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var parts = raw.Split('.', 4);
            var trimmed = parts.Length >= 3 ? string.Join('.', parts[0], parts[1], parts[2]) : raw;
            return trimmed == Localization.Messages.nD() || trimmed == Localization.Messages.nd() ? null : trimmed;
        }
        catch { return null; }
    }

    private string apiBaseUrl = Localization.Messages.nI();
    [JsonPropertyName("api_base_url")]
    public string ApiBaseUrl { get => apiBaseUrl; set => apiBaseUrl = value; }

    private string? spaUrl;
    [JsonPropertyName("spa_url")]
    public string? SpaUrl { get => spaUrl; set => spaUrl = value; }

    private string localWebRoot = Localization.Messages.ni();
    [JsonPropertyName("local_web_root")]
    public string LocalWebRoot { get => localWebRoot; set => localWebRoot = value; }

    private string virtualHost = Localization.Messages.nJ();
    [JsonPropertyName("virtual_host")]
    public string VirtualHost { get => virtualHost; set => virtualHost = value; }

    private string mapsVirtualHost = Localization.Messages.nj();
    [JsonPropertyName("maps_virtual_host")]
    public string MapsVirtualHost { get => mapsVirtualHost; set => mapsVirtualHost = value; }

    private string? gameInstallRoot;
    [JsonPropertyName("game_install_root")]
    public string? GameInstallRoot { get => gameInstallRoot; set => gameInstallRoot = value; }

    private string clientVersion = Localization.Messages.nK();
    [JsonPropertyName("client_version")]
    public string ClientVersion { get => assemblyVersion ?? clientVersion; set => clientVersion = value; }

    private string gameVersion = Localization.Messages.nk();
    [JsonPropertyName("game_version")]
    public string GameVersion { get => gameVersion; set => gameVersion = value; }

    private WindowSettings window = new();
    [JsonPropertyName("window")]
    public WindowSettings Window { get => window; set => window = value; }

    private bool developerTools;
    [JsonPropertyName("developer_tools")]
    public bool DeveloperTools { get => developerTools; set => developerTools = value; }

    private int remoteDebuggingPort;
    [JsonPropertyName("remote_debugging_port")]
    public int RemoteDebuggingPort { get => remoteDebuggingPort; set => remoteDebuggingPort = value; }

    private IList<string> additionalAllowedOrigins = new List<string>();
    [JsonPropertyName("additional_allowed_origins")]
    public IList<string> AdditionalAllowedOrigins { get => additionalAllowedOrigins; set => additionalAllowedOrigins = value; }

    private IList<string> stunServers = new List<string>();
    [JsonPropertyName("stun_servers")]
    public IList<string> StunServers { get => stunServers; set => stunServers = value; }

    private string updateChannel = Localization.Messages.aD();
    [JsonPropertyName("update_channel")]
    public string UpdateChannel { get => updateChannel; set => updateChannel = value; }

    private bool disableUpdateCheck;
    [JsonPropertyName("disable_update_check")]
    public bool DisableUpdateCheck { get => disableUpdateCheck; set => disableUpdateCheck = value; }

    /// <summary>
    /// Defaults to true, like deleteLocalRecordings, so a file must set it to false explicitly to
    /// turn it off.
    /// </summary>
    private bool wipeMatchFiles = true;
    [JsonPropertyName("wipe_match_files")]
    public bool WipeMatchFiles { get => wipeMatchFiles; set => wipeMatchFiles = value; }

    private bool deleteLocalRecordings = true;
    [JsonPropertyName("delete_local_recordings")]
    public bool DeleteLocalRecordings { get => deleteLocalRecordings; set => deleteLocalRecordings = value; }

    private bool wipeRulesetsOnExit;
    [JsonPropertyName("wipe_rulesets_on_exit")]
    public bool WipeRulesetsOnExit { get => wipeRulesetsOnExit; set => wipeRulesetsOnExit = value; }

    private bool encryptShellLog;
    [JsonPropertyName("encrypt_shell_log")]
    public bool EncryptShellLog { get => encryptShellLog; set => encryptShellLog = value; }

    private bool spectatePlugin;
    [JsonPropertyName("spectate_plugin")]
    public bool SpectatePlugin { get => spectatePlugin; set => spectatePlugin = value; }

    private bool liveApi;
    [JsonPropertyName("live_api")]
    public bool LiveApi { get => liveApi; set => liveApi = value; }

    public static ShellSettings Load(string configPath)
    {
        var config = new ShellSettings();
        if (File.Exists(configPath))
        {
            using var stream = File.OpenRead(configPath);
            // A JSON null literal makes Deserialize return null, and the defaults object is kept
            // in that case. Malformed JSON throws out of Load instead.
            config = System.Text.Json.JsonSerializer.Deserialize<ShellSettings>(stream, PlatformJson.Options) ?? config;
        }
        // Runs whether or not the file existed, so environment variables alone can configure the
        // shell.
        config.ApplyEnvironmentOverrides();
        return config;
    }

    internal static string? GetEnvironmentValue(string name)
    {
        // Unset, empty and whitespace-only variables all come back as null, so they never override
        // a value.
        var value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    public void ApplyEnvironmentOverrides()
    {
        // A non-blank environment value replaces the file or default value. A blank one leaves it
        // unchanged.
        ApiBaseUrl = GetEnvironmentValue(Localization.Messages.nE()) ?? ApiBaseUrl;
        SpaUrl = GetEnvironmentValue(Localization.Messages.ne()) ?? SpaUrl;
        GameInstallRoot = GetEnvironmentValue(Localization.Messages.nF()) ?? GameInstallRoot;
        UpdateChannel = GetEnvironmentValue(Localization.Messages.nf()) ?? UpdateChannel;

        var stuns = GetEnvironmentValue(Localization.Messages.nG());
        if (stuns is not null)
            StunServers = stuns.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        var devTools = GetEnvironmentValue(Localization.Messages.ng());
        if (devTools is not null)
            DeveloperTools = devTools == Localization.Messages.fZ() || devTools == Localization.Messages.fz() || devTools == Localization.Messages.Bt();

        var deleteRec = GetEnvironmentValue(Localization.Messages.nH());
        if (deleteRec is not null)
            DeleteLocalRecordings = deleteRec == Localization.Messages.fZ() || deleteRec == Localization.Messages.fz() || deleteRec == Localization.Messages.Bt();

        var portText = GetEnvironmentValue(Localization.Messages.nh());
        // Text that is not an integer, or a port outside 1 to 65535, is ignored and leaves the
        // file or default port in place.
        if (portText is not null && int.TryParse(portText, out var port) && port is > 0 and < 65536)
            RemoteDebuggingPort = port;
    }
}

/// <summary>
/// Defaults to a 1600 by 900 window whose minimum size equals that default, starting maximized and
/// borderless. Values in the file's nested "window" object replace these.
/// </summary>
public sealed class WindowSettings
{
    private double width = 1600;
    [JsonPropertyName("width")]
    public double Width { get => width; set => width = value; }

    private double height = 900;
    [JsonPropertyName("height")]
    public double Height { get => height; set => height = value; }

    private double minWidth = 1600;
    [JsonPropertyName("min_width")]
    public double MinWidth { get => minWidth; set => minWidth = value; }

    private double minHeight = 900;
    [JsonPropertyName("min_height")]
    public double MinHeight { get => minHeight; set => minHeight = value; }

    private bool startMaximized = true;
    [JsonPropertyName("start_maximized")]
    public bool StartMaximized { get => startMaximized; set => startMaximized = value; }

    private bool fullscreenOnMaximize = true;
    [JsonPropertyName("fullscreen_on_maximize")]
    public bool FullscreenOnMaximize { get => fullscreenOnMaximize; set => fullscreenOnMaximize = value; }

    private bool borderless = true;
    [JsonPropertyName("borderless")]
    public bool Borderless { get => borderless; set => borderless = value; }
}
