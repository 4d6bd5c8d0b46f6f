/*
 * Shared System.Text.Json options for platform traffic, plus the request and support-report bodies
 * sent with them. The options start from web defaults, which match property names
 * case-insensitively on read, then switch the naming policy to snake_case, omit null properties on
 * write, accept numbers given as strings and write enums as snake_case strings. Explicit
 * JsonPropertyName attributes on every body property override the naming policy, so their wire
 * names stay fixed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorveNo.Shell.Core.Contracts;

public static class PlatformJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = null,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };
}

public sealed class AcceptBody
{
    /// <summary>
    /// Defaults to true, so a freshly constructed body sends accept: true.
    /// </summary>
    [JsonPropertyName("accept")] public bool Accept { get; set; } = true;
}

public sealed class HeartbeatBody
{
    /// <summary>
    /// Nullable so that, with Options, a missing frame is left out of the body entirely, while
    /// in_game_seconds is always written.
    /// </summary>
    [JsonPropertyName("frame")] public int? Frame { get; set; }

    [JsonPropertyName("in_game_seconds")] public int InGameSeconds { get; set; }
}

public sealed class AbortBody
{
    [JsonPropertyName("reason")] public string Reason { get; set; } = string.Empty;

    [JsonPropertyName("detail")] public string? Detail { get; set; }
}

public sealed class ErrorBatchBody
{
    /// <summary>
    /// Typed as object, so the serializer writes each item using its runtime type rather than as an
    /// empty object.
    /// </summary>
    [JsonPropertyName("items")]
    public IReadOnlyList<object> Items { get; set; } = Array.Empty<object>();
}

public sealed class LaunchedBody
{
    [JsonPropertyName("exe_hash")] public string ExeHash { get; set; } = string.Empty;
    [JsonPropertyName("stock_exe_hash")] public string StockExeHash { get; set; } = string.Empty;
    [JsonPropertyName("ddraw")] public string Ddraw { get; set; } = string.Empty;
    [JsonPropertyName("launched_at")] public DateTimeOffset LaunchedAt { get; set; }
    [JsonPropertyName("client_hash")] public string ClientHash { get; set; } = string.Empty;
}

public sealed class PendingSupportReport
{
    /// <summary>v2 replaced held_because (bare enum) with the free-text `description` box.</summary>
    public const int CurrentVersion = 2;

    [JsonPropertyName("version")] public int Version { get; set; } = CurrentVersion;

    [JsonPropertyName("queued_at")] public DateTimeOffset QueuedAt { get; set; }

    /// <summary>Logged-in account, frozen at submit time.</summary>
    [JsonPropertyName("account")] public Guid? Account { get; set; }

    /// <summary>Human-entered issue description (may be empty).</summary>
    [JsonPropertyName("description")] public string? Description { get; set; }

    /// <summary>Legacy v1 field.</summary>
    [JsonPropertyName("held_because")] public string HeldBecause { get; set; } = string.Empty;

    [JsonPropertyName("client_version")] public string? ClientVersion { get; set; }

    /// <summary>Logger route (tunnel_v2 / room_server) at capture time, when known.</summary>
    [JsonPropertyName("route")] public string? Route { get; set; }

    [JsonPropertyName("machine_profile")] public string? MachineProfile { get; set; }
    [JsonPropertyName("shell_log")] public string? ShellLog { get; set; }
    [JsonPropertyName("game_log")] public string? GameLog { get; set; }
    [JsonPropertyName("syringe_log")] public string? SyringeLog { get; set; }

    /// <summary>Raw extra_json value as JSON text.</summary>
    [JsonPropertyName("extra_json")] public string? ExtraJson { get; set; }
}

/// <summary>Known keys in the client-assembled support extra_json bundle (all optional).</summary>
public sealed class GameRootSupportExtra
{
    [JsonPropertyName("updater_log")] public string? UpdaterLog { get; set; }

    [JsonPropertyName("update_failed")] public string? UpdateFailed { get; set; }

    [JsonPropertyName("gameroot_sync")] public GameRootSyncBlock? GameRootSync { get; set; }
}

public sealed class GameRootSyncBlock
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }

    [JsonPropertyName("source_present")] public bool SourcePresent { get; set; }

    [JsonPropertyName("checked")] public int Checked { get; set; }

    [JsonPropertyName("copied")] public int Copied { get; set; }

    /// <summary>
    /// An absent "failures" key leaves this empty list rather than null.
    /// </summary>
    [JsonPropertyName("failures")] public IReadOnlyList<GameRootSyncFailureEntry> Failures { get; set; }
        = Array.Empty<GameRootSyncFailureEntry>();
}

public sealed class GameRootSyncFailureEntry
{
    [JsonPropertyName("file")] public string File { get; set; } = string.Empty;

    [JsonPropertyName("reason")] public string Reason { get; set; } = string.Empty;
}
