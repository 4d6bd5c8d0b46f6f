namespace App.Windowing;

/// <summary>
/// Category is "ours" unless the caller passes another.
/// </summary>
public sealed record MergeConflict(string Name, string Source, string ManifestPath, string Description, string Category = "ours");

/// <summary>
/// Two issues with all fields equal compare equal, as records.
/// </summary>
public sealed record ValidationIssue(
    string Code,
    string Message,
    long StartLine,
    long EndLine,
    string Key,
    bool IsWarning,
    string Level,
    string? Detail = null,
    string? Category = null,
    string? Action = null,
    string? SourcePath = null);

/// <summary>
/// A folder that may hold legitimate copies of game files (another install, or one the player
/// named), with what probing it found.
/// </summary>
public sealed record SourceLocation(string Label, App.Configuration.ProbeKind Kind, string Root)
{
    public string GetRoot() => Root;

    public App.Configuration.ProbeKind GetKind() => Kind;
}
