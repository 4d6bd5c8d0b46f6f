namespace App.Windowing;

/// <summary>
/// What IntegrityChecker2 found for one manifest revision: every row, the paths by status, the
/// counts and the one-line summary. Status is "ok", "problems" or "could_not_check".
/// </summary>
public sealed record CatalogInventory(bool IsHealthy,
                                      string Status,
                                      int Revision,
                                      string Mode,
                                      int ItemCount,
                                      int OkCount,
                                      int NotOkCount,
                                      long TotalInstalledBytes,
                                      long ElapsedMs,
                                      IReadOnlyList<CatalogItem> Items,
                                      IReadOnlyList<string> Missing,
                                      IReadOnlyList<string> Modified,
                                      IReadOnlyList<string> Corrupt,
                                      IReadOnlyList<CatalogItem> Unknown,
                                      IReadOnlyList<string> ProblemPaths,
                                      bool NoProblemPaths,
                                      string Summary);
