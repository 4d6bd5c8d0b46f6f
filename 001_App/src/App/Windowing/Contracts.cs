namespace App.Windowing;

/// <summary>
/// Strategy is "ours" unless the caller passes another.
/// </summary>
public sealed record MergeConflict(string BasePath, string OursPath, string ManifestPath, string TheirsPath, string Strategy = "ours");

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

public sealed record SourceLocation(string Label, int Line, int Column, string Path);
