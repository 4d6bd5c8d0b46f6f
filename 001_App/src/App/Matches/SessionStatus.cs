using App.Configuration;

namespace App.Matches;

/// <summary>
/// Status of a session: the client state, its message, the id, and an
/// optional timestamp and owner.
/// </summary>
/// <param name="State">The client state.</param>
/// <param name="Message">The message for this status.</param>
/// <param name="Id">The id for this status.</param>
/// <param name="Timestamp">The time at which this status was recorded, if known.</param>
/// <param name="Owner">The account and session the status belongs to, if any.</param>
public sealed record SessionStatus(
    TorveNo.Shell.Core.Session.ClientState State,
    string Message,
    Guid Id,
    DateTimeOffset? Timestamp = null,
    UserSession? Owner = null);
