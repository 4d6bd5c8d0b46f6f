namespace App.Windowing;

using System.Collections.Generic;

/// <summary>Progress of a check or repair: the phase, files done out of the total, and the file at hand.</summary>
public sealed record IntegrityProgress(string Phase,
                                       int Done,
                                       int Total,
                                       string? CurrentFile);

/// <summary>
/// What a check found. Status is "ok", "problems" or "could_not_check"; GameRunning is read when the
/// report is built.
/// </summary>
public sealed record IntegrityCheckResult(bool IsHealthy,
                                          int CheckedCount,
                                          IReadOnlyList<string> MissingFiles,
                                          IReadOnlyList<string> DamagedFiles,
                                          string Version,
                                          IReadOnlyList<ValidationIssue> Files,
                                          bool HasWarnings,
                                          string Summary,
                                          string Status,
                                          bool HasManifest,
                                          string? ManifestError,
                                          IReadOnlyList<string> AttentionFiles,
                                          bool GameRunning,
                                          IReadOnlyList<string> OwnFiles);

/// <summary>A file a repair could not fix, and why.</summary>
public sealed record BlockedFile(string Path, string Reason);

/// <summary>
/// What a repair did: the files fixed, the files blocked, the message for the player, a follow-up
/// reason code such as "retry" (null when none) and whether any file was changed.
/// </summary>
public sealed record RepairResult(bool Succeeded,
                                  IReadOnlyList<string> Repaired,
                                  IReadOnlyList<BlockedFile> Blocked,
                                  string Message,
                                  string? Reason,
                                  bool ChangedFiles);
