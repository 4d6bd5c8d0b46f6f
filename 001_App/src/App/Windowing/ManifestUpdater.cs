/*
 * Fetches a release manifest through the API client, checks it with the package verifier, and uses
 * it either to take an inventory of the game files or to repair them. FetchManifest is the single
 * gate: it stops with a log entry and null when the verifier is not ready, the release lookup
 * fails, the release is unpublished or has no URL, the text can't be read, or verification rejects
 * it. CheckGameFiles and SyncGameFiles fetch a fresh manifest on every call and build a new
 * checker each time. Sync then hands that inventory to a repairer, which downloads by SHA-1
 * through this class's SendTextAsync callback. The Manifest, FileEntry, SourceFile and FileFamily
 * types are JSON-bound records whose fields carry defaults, and Manifest can render itself as
 * line-based canonical text.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using App.Configuration;
using App.Matches;

namespace App.Windowing;

public sealed class ManifestUpdater
{
    private readonly ShellApiClient apiClient;
    private readonly PackageVerifier packageVerifier;
    private readonly GameInstall gameInstall;
    private readonly FileSystemAccess fileSystem;
    private readonly InstallLocation installLocation;
    private readonly ILogSink log;
    /// <summary>
    /// Optional callback; unlike the other dependencies it is not null-checked and is passed to
    /// PayloadRepairer exactly as given, so it may be null there.
    /// </summary>
    private readonly Func<bool> gameIsRunning;

    public ManifestUpdater(ShellApiClient apiClient, PackageVerifier packageVerifier, GameInstall gameInstall, FileSystemAccess fileSystem, InstallLocation installLocation, ILogSink logger, Func<bool>? gameIsRunning = null)
    {
        this.apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        this.packageVerifier = packageVerifier ?? throw new ArgumentNullException(nameof(packageVerifier));
        this.gameInstall = gameInstall ?? throw new ArgumentNullException(nameof(gameInstall));
        this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        this.installLocation = installLocation ?? throw new ArgumentNullException(nameof(installLocation));
        log = logger ?? throw new ArgumentNullException(nameof(logger));
        this.gameIsRunning = gameIsRunning;
    }

    /// <summary>
    /// Returns a verified manifest or null. Every failure path logs first, and cancellation is the
    /// only exception that escapes to the caller.
    /// </summary>
    public async Task<Manifest?> FetchManifest(CancellationToken ct)
    {
        // Precondition: nothing is fetched until the verifier reports ready, so no network call is
        // made while it isn't.
        if (!packageVerifier.IsReady)
        {
            log.WriteWarning("Stock game files must be cleaned before RepairNow can build a verified inventory.");
            return null;
        }

        ReleaseChannel release;
        try
        {
            release = await apiClient.GetCacheReleaseAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.WriteWarning("The trusted release manifest check could not be completed: " + ex.Message);
            return null;
        }

        // A release that is null, unpublished or has a blank URL is an expected state rather than
        // an error, so it is logged at info level and not as a warning.
        if (release == null || !release.Published || string.IsNullOrWhiteSpace(release.Url))
        {
            log.WriteInfo("A current trusted release manifest is required before collecting repair packages.");
            return null;
        }

        string? payload;
        try
        {
            payload = await apiClient.ReadTextAsync(release.Url, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.WriteWarning("The trusted release manifest could not be read before package collection: " + ex.Message);
            return null;
        }

        // Verify gives back either a manifest or null with a failure text; a null result is logged
        // and then returned as is.
        Manifest? manifest = packageVerifier.Verify(payload, out string failure);
        if (manifest == null)
        {
            log.WriteWarning("The trusted release manifest could not be parsed: " + failure);
        }

        return manifest;
    }

    /// <summary>
    /// The inventory defaults to Unowned mode. When FetchManifest yields nothing, this returns
    /// null, so callers must null-check the result.
    /// </summary>
    public async Task<CatalogInventory> CheckGameFiles(OwnershipState mode = OwnershipState.Unowned, CancellationToken ct = default)
    {
        Manifest? manifest = await FetchManifest(ct).ConfigureAwait(false);
        if (manifest == null)
        {
            return null!;
        }

        // Each call builds its own checker, so nothing is cached between checks.
        IntegrityChecker2 checker = new(gameInstall, log, null);
        return await checker.VerifyAsync(manifest, mode, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The inventory is always taken in Owned mode, whatever the caller wants, and then passed
    /// straight to the repairer together with the same manifest. The only list reaches RepairAsync
    /// unchanged. As with CheckGameFiles, the result is null when no manifest is available.
    /// </summary>
    public async Task<ReleaseReport> SyncGameFiles(IReadOnlyList<string>? only = null, CancellationToken ct = default)
    {
        Manifest? manifest = await FetchManifest(ct).ConfigureAwait(false);
        if (manifest == null)
        {
            return null!;
        }

        IntegrityChecker2 checker = new(gameInstall, log, null);
        CatalogInventory inventory = await checker.VerifyAsync(manifest, OwnershipState.Owned, ct).ConfigureAwait(false);
        // SendTextAsync is passed as a delegate, so every package download the repairer makes goes
        // through this instance's API client.
        PayloadRepairer repairer = new(gameInstall, fileSystem, installLocation, log, gameIsRunning, SendTextAsync);
        return await repairer.RepairAsync(manifest, inventory, only, null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Adapts the repairer's callback shape (SHA-1, temp file path, token) to the API client's
    /// download call.
    /// </summary>
    private Task<bool> SendTextAsync(string sha1, string tempPath, CancellationToken ct)
        => apiClient.DownloadTextAsync(sha1, tempPath, ct);
}

/// <summary>
/// When a property is missing from the JSON, its init accessor is never called, so the field
/// initialisers below act as the defaults.
/// </summary>
public sealed class Manifest
{
    /// <summary>
    /// Written as the first line of the canonical text.
    /// </summary>
    public const string FormatTag = "gamefiles/1";
    public const int FormatVersion = 1;

    private readonly int schemaVersion = 1;
    private readonly int revision;
    private readonly DateTimeOffset generatedAt;
    private readonly string keyId = string.Empty;
    /// <summary>
    /// Signature is the only scalar property that ToCanonicalText leaves out.
    /// </summary>
    private readonly string signature = string.Empty;
    private readonly string unknownFilePolicy = "no_foreign_files_detected";
    private readonly string enforcementCeiling = "strip_dangerous + verify_authenticode";
    private readonly IReadOnlyList<FileEntry> files = Array.Empty<FileEntry>();
    private readonly IReadOnlyList<FileFamily> families = Array.Empty<FileFamily>();

    [System.Text.Json.Serialization.JsonPropertyName("schema_version")]
    public int SchemaVersion
    {
        get => schemaVersion;
        init => schemaVersion = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("revision")]
    public int Revision
    {
        get => revision;
        init => revision = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("generated_at")]
    public DateTimeOffset GeneratedAt
    {
        get => generatedAt;
        init => generatedAt = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("key_id")]
    public string KeyId
    {
        get => keyId;
        init => keyId = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("signature")]
    public string Signature
    {
        get => signature;
        init => signature = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("unknown_file_policy")]
    public string UnknownFilePolicy
    {
        get => unknownFilePolicy;
        init => unknownFilePolicy = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("enforcement_ceiling")]
    public string EnforcementCeiling
    {
        get => enforcementCeiling;
        init => enforcementCeiling = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("files")]
    public IReadOnlyList<FileEntry> Files
    {
        get => files;
        init => files = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("families")]
    public IReadOnlyList<FileFamily> Families
    {
        get => families;
        init => families = value;
    }

    public string ToCanonicalText()
    {
        System.Text.StringBuilder sb = new(4096);

        // Output starts with the FormatTag header line, then key=value lines; any change to order,
        // spelling or line endings changes the signed text.
        sb.Append(FormatTag).Append('\n');
        sb.Append("schema_version=").Append(this.SchemaVersion).Append('\n');
        sb.Append("revision=").Append(this.Revision).Append('\n');
        // The instant is converted to UTC and written in round-trip format, so the same moment
        // given with different offsets produces identical text ending in +00:00.
        sb.Append("generated_at=").Append(this.GeneratedAt.ToUniversalTime().ToString("O")).Append('\n');
        sb.Append("key_id=").Append(EscapeField(this.KeyId)).Append('\n');
        sb.Append("unknown_file_policy=").Append(EscapeField(this.UnknownFilePolicy)).Append('\n');
        sb.Append("enforcement_ceiling=").Append(EscapeField(this.EnforcementCeiling)).Append('\n');
        // Files are emitted in list order. Each one gives a file= line with seven colon-separated
        // fields, MayBeAbsent written as 1 or 0, e.g. file=a.mix:cat:pol:enf:role:1:why. It is
        // followed by one file_acc= line per accepted source and one file_fc= line per
        // known-foreign source, each prefixed with the escaped path.
        foreach (FileEntry file in this.Files)
        {
            sb.Append("file=").Append(EscapeField(file.Path)).Append(':')
              .Append(EscapeField(file.Category)).Append(':')
              .Append(EscapeField(file.Policy)).Append(':')
              .Append(EscapeField(file.Enforce)).Append(':')
              .Append(EscapeField(file.SimRole)).Append(':')
              .Append(file.MayBeAbsent ? '1' : '0').Append(':')
              .Append(EscapeField(file.Why)).Append('\n');
            foreach (SourceFile acc in file.Accept)
            {
                sb.Append("file_acc=").Append(EscapeField(file.Path)).Append(':')
                  .Append(Manifest.FormatSourceLine(acc)).Append('\n');
            }

            foreach (SourceFile fc in file.KnownForeign)
            {
                sb.Append("file_fc=").Append(EscapeField(file.Path)).Append(':')
                  .Append(Manifest.FormatSourceLine(fc)).Append('\n');
            }
        }

        // All family= lines come after every file block and carry six fields, with no source
        // lists.
        foreach (FileFamily fam in this.Families)
        {
            sb.Append("family=").Append(EscapeField(fam.Glob)).Append(':')
              .Append(EscapeField(fam.Category)).Append(':')
              .Append(EscapeField(fam.Policy)).Append(':')
              .Append(EscapeField(fam.Enforce)).Append(':')
              .Append(EscapeField(fam.SimRole)).Append(':')
              .Append(EscapeField(fam.DefaultAction)).Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>
    /// Escapes only the four characters that would break the line format: the colon separator and
    /// CR and LF. Percent is replaced first so the escapes added later are not re-encoded. Example:
    /// "a:b%" becomes "a:b%25" and then "a%3Ab%25". Null and empty both return an empty string, so
    /// the two render the same.
    /// </summary>
    public static string EscapeField(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return value
            .Replace("%", "%25", StringComparison.Ordinal)
            .Replace(":", "%3A", StringComparison.Ordinal)
            .Replace("\r", "%0D", StringComparison.Ordinal)
            .Replace("\n", "%0A", StringComparison.Ordinal);
    }

    /// <summary>
    /// Produces sha1:size:edition:source with size written unescaped. E.g. sha1 "ab", size 10,
    /// empty edition and source "x" give "ab:10::x".
    /// </summary>
    internal static string FormatSourceLine(SourceFile acc)
        => $"{Manifest.EscapeField(acc.Sha1)}:{acc.Size}:{Manifest.EscapeField(acc.Edition)}:{Manifest.EscapeField(acc.Source)}";

    /// <summary>
    /// Blank input and JSON that deserializes to null both report the empty-manifest failure. Only
    /// JsonException is turned into a failure text; any other exception from the serializer
    /// propagates. On success, failure is set to an empty string.
    /// </summary>
    public static Manifest? Parse(string payload, out string failure)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            failure = "The trusted release manifest is empty.";
            return null;
        }

        try
        {
            Manifest? m = System.Text.Json.JsonSerializer.Deserialize<Manifest>(payload, TorveNo.Shell.Core.Contracts.PlatformJson.Options);
            if (m == null)
            {
                failure = "The trusted release manifest is empty.";
                return null;
            }

            failure = string.Empty;
            return m;
        }
        catch (System.Text.Json.JsonException ex)
        {
            failure = "The trusted release manifest JSON is invalid: " + ex.Message;
            return null;
        }
    }
}

// per-file counterpart (legitimate vs known-foreign)
public sealed class FileEntry
{
    private readonly bool mayBeAbsent;
    private readonly string path = string.Empty;
    /// <summary>
    /// Because launcher_cache is one of the categories IsSkippable accepts, an entry whose JSON
    /// omits category counts as skippable.
    /// </summary>
    private readonly string category = "launcher_cache";
    private readonly string policy = "no_foreign_files_detected";
    private readonly string enforce = "strip_dangerous + verify_authenticode";
    private readonly string simRole = "single_player";
    /// <summary>
    /// Both lists default to empty, so the canonical loops emit no file_acc or file_fc lines when
    /// the JSON omits them.
    /// </summary>
    private readonly IReadOnlyList<SourceFile> accept = Array.Empty<SourceFile>();
    private readonly IReadOnlyList<SourceFile> knownForeign = Array.Empty<SourceFile>();
    private readonly string why = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("path")]
    public string Path
    {
        get => path;
        init => path = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("category")]
    public string Category
    {
        get => category;
        init => category = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("policy")]
    public string Policy
    {
        get => policy;
        init => policy = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("enforce")]
    public string Enforce
    {
        get => enforce;
        init => enforce = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("sim_role")]
    public string SimRole
    {
        get => simRole;
        init => simRole = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("may_be_absent")]
    public bool MayBeAbsent
    {
        get => mayBeAbsent;
        init => mayBeAbsent = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("accept")]
    public IReadOnlyList<SourceFile> Accept
    {
        get => accept;
        init => accept = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("known_foreign")]
    public IReadOnlyList<SourceFile> KnownForeign
    {
        get => knownForeign;
        init => knownForeign = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("why")]
    public string Why
    {
        get => why;
        init => why = value;
    }

    /// <summary>
    /// Excluded from JSON. It is true for the three listed categories whatever the other fields
    /// hold. For single_player_base it also needs AssetKinds to accept SimRole and at least one
    /// Accept entry; e.g. an empty Accept list gives false. Every other category gives false.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsSkippable
    {
        get
        {
            if (this.Category is "owned_base_ra2" or "owned_base_yr" or "launcher_cache")
            {
                return true;
            }

            return this.Category == "single_player_base" && AssetKinds.IsAssetKind(this.SimRole) && this.Accept.Count > 0;
        }
    }
}

public sealed class SourceFile
{
    private readonly string sha1 = string.Empty;
    /// <summary>
    /// Defaults to 0 when absent and is written as a plain number in canonical source lines.
    /// </summary>
    private readonly long size;
    private readonly string edition = string.Empty;
    private readonly string source = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("sha1")]
    public string Sha1
    {
        get => sha1;
        init => sha1 = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("size")]
    public long Size
    {
        get => size;
        init => size = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("edition")]
    public string Edition
    {
        get => edition;
        init => edition = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("source")]
    public string Source
    {
        get => source;
        init => source = value;
    }
}

// Family-glob foreign rule.
public sealed class FileFamily
{
    /// <summary>
    /// Family defaults differ from FileEntry's: category owned_base_yr, sim role preserve_all, and
    /// a default action of single_player. These apply whenever the JSON omits those keys.
    /// </summary>
    private readonly string glob = string.Empty;
    private readonly string category = "owned_base_yr";
    private readonly string policy = "no_foreign_files_detected";
    private readonly string enforce = "strip_dangerous + verify_authenticode";
    private readonly string simRole = "preserve_all";
    private readonly string defaultAction = "single_player";

    /// <summary>
    /// The glob goes through EscapeField like the other text fields, so a colon inside it appears
    /// as %3A in the family= line.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("glob")]
    public string Glob
    {
        get => glob;
        init => glob = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("category")]
    public string Category
    {
        get => category;
        init => category = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("policy")]
    public string Policy
    {
        get => policy;
        init => policy = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("enforce")]
    public string Enforce
    {
        get => enforce;
        init => enforce = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("sim_role")]
    public string SimRole
    {
        get => simRole;
        init => simRole = value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("default_action")]
    public string DefaultAction
    {
        get => defaultAction;
        init => defaultAction = value;
    }
}
