using App.Configuration;
using App.Windowing;

namespace App.Matches;

/// <summary>
/// One played match as SpawnSynchronizer ends it: the report and the log it was read from, the
/// game's run, the composed map, and the server's answer, or none when the result was queued to
/// be sent later.
/// </summary>
public sealed record SpawnRunResult(
    Guid SpawnId,
    MatchReport Report,
    ParseResult Parse,
    RemoteSession Session,
    MapLayout Layout,
    ReconcileStatus? Posted,
    bool Queued);
