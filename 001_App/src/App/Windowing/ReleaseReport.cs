namespace App.Windowing;

using System.Collections.Generic;

/// <summary>
/// Reason defaults to null and IsComplete to false, so a report built without them reads as
/// incomplete with no reason given.
/// </summary>
public sealed record ReleaseReport(bool Succeeded,
                                   IReadOnlyList<ReleaseInfo> Items,
                                   IReadOnlyList<SourceLocation> Warnings,
                                   string Message,
                                   string? Reason = null,
                                   bool IsComplete = false);
