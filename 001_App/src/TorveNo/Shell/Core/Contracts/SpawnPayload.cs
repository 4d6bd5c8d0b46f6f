/*
 * Describes everything needed to start one game session from a platform spawn response: the match,
 * the launch command, the tunnel, every player slot, alliances, start positions, an optional map
 * download, optional viewer settings and the full game settings block. Each property carries an
 * explicit JSON key, mixing snake_case, camelCase and PascalCase, so keys do not depend on the
 * serializer's naming policy. Initializers supply the values used when a key is absent, while the
 * required MatchId and Tunnel make deserialization fail without them. Aside from a few derived
 * flags, AllParticipants is the only logic, merging the participant lists into one ordered
 * sequence.
 */
using System.Text.Json.Serialization;

namespace TorveNo.Shell.Core.Contracts;

public sealed class SpawnPayload
{
    /// <summary>
    /// Because it is required, System.Text.Json throws a JsonException when match_id is missing
    /// from the input.
    /// </summary>
    [JsonPropertyName("match_id")] public required Guid MatchId { get; init; }
    /// <summary>
    /// Nullable, so an absent keep_replay can be told apart from an explicit false.
    /// </summary>
    [JsonPropertyName("keep_replay")] public bool? KeepReplay { get; init; }
    [JsonPropertyName("self_multi_index")] public int SelfMultiIndex { get; init; }
    [JsonPropertyName("perspective_player_id")] public Guid? PerspectivePlayerId { get; init; }
    [JsonPropertyName("live_push_interval_ms")] public int LivePushIntervalMs { get; init; }
    /// <summary>
    /// Null unless the payload carries a viewer object.
    /// </summary>
    [JsonPropertyName("viewer")] public ViewerSpec? Viewer { get; init; }

    /// <summary>
    /// Defaults to the shared Default instance, so a payload without "launch" starts the same
    /// executable, injects and args as a default LaunchSpec.
    /// </summary>
    [JsonPropertyName("launch")] public LaunchSpec Launch { get; init; } = LaunchSpec.Default;
    [JsonPropertyName("tunnel")] public required TunnelSpec Tunnel { get; set; }
    /// <summary>
    /// Each payload gets its own SpawnSettings with that class's defaults when settings is absent.
    /// </summary>
    [JsonPropertyName("settings")] public SpawnSettings Settings { get; init; } = new();

    [JsonPropertyName("others")]
    public IReadOnlyList<SpawnParticipant> Others { get; init; } = Array.Empty<SpawnParticipant>();

    [JsonPropertyName("ai_players")]
    public IReadOnlyList<SpawnParticipant> AiPlayers { get; init; } = Array.Empty<SpawnParticipant>();

    /// <summary>
    /// Dictionary keys are kept verbatim; with PlatformJson.Options the null DictionaryKeyPolicy
    /// also leaves them unchanged on write.
    /// </summary>
    [JsonPropertyName("is_spectator_flags")]
    public IReadOnlyDictionary<string, bool> IsSpectatorFlags { get; init; } = new Dictionary<string, bool>();

    [JsonPropertyName("alliances")]
    public IReadOnlyDictionary<string, AllianceSpec> Alliances { get; init; } = new Dictionary<string, AllianceSpec>();

    [JsonPropertyName("spawn_locations")]
    public IReadOnlyDictionary<string, int> SpawnLocations { get; init; } = new Dictionary<string, int>();

    [JsonPropertyName("map_download")] public MapDownloadSpec? MapDownload { get; init; }

    [JsonPropertyName("game_mode_fragment")]
    public string? GameModeFragment { get; init; }

    [JsonPropertyName("ruleset_id")] public string RulesetId { get; init; } = string.Empty;
    [JsonPropertyName("ruleset_hash")] public string RulesetHash { get; init; } = string.Empty;

    [JsonPropertyName("ruleset_fragments")]
    public IReadOnlyList<string> RulesetFragments { get; init; } = Array.Empty<string>();

    /// <summary>
    /// An absent expires_at leaves default(DateTimeOffset), which is DateTimeOffset.MinValue.
    /// </summary>
    [JsonPropertyName("expires_at")] public DateTimeOffset ExpiresAt { get; init; }

    /// <summary>
    /// Joins others, then AI players, then self, and sorts by MultiIndex; OrderBy is stable, so
    /// equal indices keep that joining order. Example: others at 2 and 0, an AI at 3 and self at 1
    /// give 0, 1, 2, 3. The result is lazy and rereads the lists each time it is enumerated.
    /// </summary>
    public IEnumerable<SpawnParticipant> AllParticipants(SpawnParticipant self)
    {
        return Others.Concat(AiPlayers).Append(self).OrderBy(p => p.MultiIndex);
    }
}

public sealed class LaunchSpec
{
    /// <summary>
    /// Defaults used for any launch key left out of the payload: the executable, the inject list in
    /// this order, the target and the argument string.
    /// </summary>
    [JsonPropertyName("executable")] public string Executable { get; init; } = "Syringe.exe";

    [JsonPropertyName("injects")]
    public IReadOnlyList<string> Injects { get; init; } =
    [
        "Ares.dll",
        "SeltaTix-Spawner.dll",
        "Phobos.dll",
        "SeltaTix-Engine.dll",
    ];

    [JsonPropertyName("target")] public string Target { get; init; } = "SeltaTix-Game.exe";

    [JsonPropertyName("args")]
    public string Args { get; init; } = "-SPAWN -LOG -CD -Include -Inheritance -RA2ModeSaveID=0x8d113b94";

    /// <summary>
    /// One instance, created when the type initializes and shared by every SpawnPayload that lacks
    /// a launch object; its init-only properties cannot be reassigned afterwards.
    /// </summary>
    public static LaunchSpec Default { get; } = new();
}

public sealed class TunnelSpec
{
    /// <summary>
    /// Unlike the lowercase keys below, Port, Ip and Conduct use PascalCase keys.
    /// </summary>
    [JsonPropertyName("Port")] public int Port { get; init; }

    [JsonPropertyName("Ip")] public string Ip { get; init; } = "0.0.0.0";

    /// <summary>
    /// Defaults to 2 when the payload omits version.
    /// </summary>
    [JsonPropertyName("version")] public int Version { get; init; } = 2;
    [JsonPropertyName("shim")] public bool Shim { get; init; }
    [JsonPropertyName("kcp")] public bool Kcp { get; init; }

    /// <summary>
    /// Kept as the raw integer from the wire; Conduct treats any nonzero value as on, so 1 and -1
    /// are both true and only 0 is false.
    /// </summary>
    [JsonPropertyName("Conduct")]
    public int ConductRaw { get; init; }

    /// <summary>
    /// JsonIgnore keeps this derived flag out of serialized output.
    /// </summary>
    [JsonIgnore] public bool Conduct => ConductRaw != 0;
}

/// <summary>
/// One logical player slot.
/// </summary>
public sealed class SpawnParticipant
{
    public const int SpectatorSide = -3;
    public const int NoSpawnLocation = 90;
    public const int NoTeam = 0;
    public const int EngineChoosesStart = -2;

    /// <summary>
    /// Sort key used by AllParticipants.
    /// </summary>
    [JsonPropertyName("multi_index")] public int MultiIndex { get; init; }
    [JsonPropertyName("participant_id")] public Guid ParticipantId { get; init; }
    [JsonPropertyName("Name")] public string Name { get; init; } = string.Empty;
    [JsonPropertyName("Side")] public int Side { get; init; }
    [JsonPropertyName("Color")] public int Color { get; init; }
    [JsonPropertyName("IsSpectator")] public bool IsSpectator { get; init; }
    [JsonPropertyName("Ip")] public string Ip { get; init; } = "0.0.0.0";
    [JsonPropertyName("Port")] public int Port { get; init; }
    [JsonPropertyName("team")] public int Team { get; init; }
    [JsonPropertyName("spawn_location")] public int SpawnLocation { get; init; }
    [JsonPropertyName("is_host")] public bool IsHost { get; init; }
    [JsonPropertyName("is_ai")] public bool IsAi { get; init; }
    [JsonPropertyName("ai_difficulty")] public int AiDifficulty { get; init; }
}

public sealed class AllianceSpec
{
    [JsonPropertyName("HouseAllyOne")] public int HouseAllyOne { get; init; }
}

public sealed class ViewerSpec
{
    /// <summary>
    /// Defaults to true, so a viewer object without is_viewer still counts as a viewer.
    /// </summary>
    [JsonPropertyName("is_viewer")] public bool IsViewer { get; init; } = true;

    /// <summary>
    /// The stream keys are camelCase, unlike the snake_case keys around them.
    /// </summary>
    [JsonPropertyName("streamHost")] public string StreamHost { get; init; } = string.Empty;
    [JsonPropertyName("streamPort")] public int StreamPort { get; init; }
    [JsonPropertyName("streamToken")] public string StreamToken { get; init; } = string.Empty;
    [JsonPropertyName("streamTunnelId")] public int StreamTunnelId { get; init; }

    [JsonPropertyName("transport")] public string Transport { get; init; } = string.Empty;

    [JsonPropertyName("origin")] public string? Origin { get; init; }

    [JsonPropertyName("live")] public bool Live { get; init; }

    [JsonPropertyName("delay_seconds")] public int DelaySeconds { get; init; }

    [JsonPropertyName("cushion_frames")] public int CushionFrames { get; init; }

    [JsonPropertyName("room_id")] public Guid? RoomId { get; init; }

    [JsonPropertyName("replay_kind")] public string ReplayKind { get; init; } = string.Empty;

    [JsonPropertyName("stream_url")] public string? StreamUrl { get; init; }

    [JsonPropertyName("replay_artifact_id")] public Guid? ReplayArtifactId { get; init; }

    /// <summary>
    /// Ordinal and case-sensitive, so only exactly "sealed" matches and "Sealed" gives false.
    /// </summary>
    [JsonIgnore]
    public bool IsSealedReplay =>
        string.Equals(ReplayKind, "sealed", StringComparison.Ordinal);

    /// <summary>
    /// Case-insensitive, so "Room_Observer" matches; a null Origin gives false without throwing.
    /// </summary>
    [JsonIgnore]
    public bool IsRoomObserver =>
        string.Equals(Origin, "room_observer", StringComparison.OrdinalIgnoreCase);
}

public sealed class MapDownloadSpec
{
    [JsonPropertyName("sha1")] public string Sha1 { get; init; } = string.Empty;
    /// <summary>
    /// A long, so sizes beyond int's 2,147,483,647-byte limit still fit.
    /// </summary>
    [JsonPropertyName("size_bytes")] public long SizeBytes { get; init; }
    [JsonPropertyName("url")] public string Url { get; init; } = string.Empty;
    [JsonPropertyName("filename")] public string FileName { get; init; } = string.Empty;
}

/// <summary>
/// Additional keys returned by the API are preserved via <see cref="Extra"/> when serializing round-trips.
/// </summary>
public sealed class SpawnSettings
{
    /// <summary>
    /// Defaults in this class (spawnmap.ini, Battle, a frame send rate of 2 and the like) apply
    /// only when the key is missing; an explicit value, even false or 0, replaces them.
    /// </summary>
    [JsonPropertyName("Name")] public string Name { get; init; } = string.Empty;
    [JsonPropertyName("Side")] public int Side { get; init; }
    [JsonPropertyName("Color")] public int Color { get; init; }
    [JsonPropertyName("Scenario")] public string Scenario { get; init; } = "spawnmap.ini";
    [JsonPropertyName("UIGameMode")] public string UIGameMode { get; init; } = "Battle";
    [JsonPropertyName("UIMapName")] public string UIMapName { get; init; } = string.Empty;
    [JsonPropertyName("MapID")] public string MapID { get; init; } = string.Empty;
    [JsonPropertyName("MapSHA1")] public string MapSHA1 { get; init; } = string.Empty;
    [JsonPropertyName("IsSpectator")] public bool IsSpectator { get; init; }
    [JsonPropertyName("IsObserver")] public bool IsObserver { get; init; }
    [JsonPropertyName("Host")] public bool Host { get; init; }
    [JsonPropertyName("Port")] public int Port { get; init; }
    [JsonPropertyName("team")] public int Team { get; init; }
    [JsonPropertyName("spawn_location")] public int SpawnLocation { get; init; }
    [JsonPropertyName("participant_id")] public Guid ParticipantId { get; init; }
    [JsonPropertyName("PlayerCount")] public int PlayerCount { get; init; }
    [JsonPropertyName("AIPlayers")] public int AIPlayers { get; init; }
    [JsonPropertyName("Seed")] public int Seed { get; init; }
    [JsonPropertyName("GameID")] public int GameID { get; init; }
    [JsonPropertyName("Protocol")] public int Protocol { get; init; }
    [JsonPropertyName("FrameSendRate")] public int FrameSendRate { get; init; } = 2;
    [JsonPropertyName("MaxLatencyLevel")] public int MaxLatencyLevel { get; init; }
    [JsonPropertyName("MaxAhead")] public int MaxAhead { get; init; }
    [JsonPropertyName("AutoSaveInterval")] public int AutoSaveInterval { get; init; }
    [JsonPropertyName("ShortGame")] public bool ShortGame { get; init; }
    [JsonPropertyName("MCVRedeploy")] public bool MCVRedeploy { get; init; }
    [JsonPropertyName("MultiEngineer")] public bool MultiEngineer { get; init; }
    [JsonPropertyName("AlliesAllowed")] public bool AlliesAllowed { get; init; }
    [JsonPropertyName("BridgeDestroy")] public bool BridgeDestroy { get; init; }
    [JsonPropertyName("BuildOffAlly")] public bool BuildOffAlly { get; init; }
    [JsonPropertyName("Ra2Mode")] public bool Ra2Mode { get; init; }
    [JsonPropertyName("DisableGameSpeed")] public bool DisableGameSpeed { get; init; }
    [JsonPropertyName("Crates")] public bool Crates { get; init; }
    [JsonPropertyName("Superweapons")] public bool Superweapons { get; init; }
    [JsonPropertyName("Credits")] public int Credits { get; init; }
    [JsonPropertyName("UnitCount")] public int UnitCount { get; init; }
    [JsonPropertyName("GameSpeed")] public int GameSpeed { get; init; }
    [JsonPropertyName("FogOfWar")] public bool FogOfWar { get; init; }
    [JsonPropertyName("Bases")] public bool Bases { get; init; } = true;
    [JsonPropertyName("SpecialHouseIsAlly")] public bool SpecialHouseIsAlly { get; init; }
    [JsonPropertyName("SidebarHack")] public bool SidebarHack { get; init; } = true;
    [JsonPropertyName("AINamesByDifficulty")] public bool AINamesByDifficulty { get; init; } = true;
    /// <summary>
    /// The key contains a literal dot; it is one flat property name, not a nested path.
    /// </summary>
    [JsonPropertyName("Observer.ShowAIOnSidebar")] public bool ObserverShowAIOnSidebar { get; init; } = true;
    [JsonPropertyName("DefeatedBecomesObserver")] public bool DefeatedBecomesObserver { get; init; } = true;
    [JsonPropertyName("ReconnectTimeout")] public int ReconnectTimeout { get; init; } = 1400;
    [JsonPropertyName("GameMode")] public int GameMode { get; init; } = 1;
    [JsonPropertyName("CustomLoadScreen")] public string? CustomLoadScreen { get; init; }
    [JsonPropertyName("BroadcastedGameOptionValues")] public string BroadcastedGameOptionValues { get; init; } = string.Empty;

    /// <summary>
    /// Keys that match no property above are collected here on read and written back at the top
    /// level on write, so unknown settings survive a round trip; it stays null when the input has
    /// none.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; init; }
}
