namespace App.Windowing;

using System.Collections.Generic;

/// <summary>
/// Reason defaults to null and ChangedFiles to false, so a report built without them reads as
/// having changed no file, with no reason given.
/// </summary>
public sealed record ReleaseReport(bool Succeeded,
                                   IReadOnlyList<ReleaseInfo> Items,
                                   IReadOnlyList<SourceLocation> Sources,
                                   string Message,
                                   string? Reason = null,
                                   bool ChangedFiles = false);
