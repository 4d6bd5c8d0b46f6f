using TorveNo.Shell.Core.Rules;

namespace App.Matches;

/// <summary>
/// Thrown when a match cannot go on; carries the reason the shell reports to the server.
/// </summary>
public sealed class SessionAbortException : Exception
{
    public SessionAbortException(string message, AbortReason reason)
        : base(message)
    {
        Reason = reason;
    }

    public AbortReason Reason { get; }
}
