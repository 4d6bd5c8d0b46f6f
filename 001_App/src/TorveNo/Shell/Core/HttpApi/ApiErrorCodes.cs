namespace TorveNo.Shell.Core.HttpApi;

/// <summary>
/// Error codes the platform puts in the "error" field of its error envelope.
/// </summary>
public static class ApiErrorCodes
{
    /// <summary>POST /result refused because the server closed the match before the result landed.</summary>
    public const string MatchAlreadyClosed = "already_closed";
}
