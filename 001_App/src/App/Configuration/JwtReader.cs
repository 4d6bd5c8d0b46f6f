/*
 * Reads claims from a three-part, dot-separated access token by decoding its middle segment from
 * base64url into JSON, and returns named string claims as non-empty GUIDs. GetUserId and
 * GetSessionId share ReadGuidClaim and differ only in the claim name they pass, and GetIdentity
 * combines them into a UserSession, where the user id is required and the session id is optional.
 * The two exception types carry expected and actual ids for callers that compare a token against a
 * known identity. ProblemDetailsReader pulls an error code and message out of an ApiException.
 */
using System.Text;
using System.Text.Json;

namespace App.Configuration;

public static class JwtReader
{
    public static Guid? GetSessionId(string accessToken) => ReadGuidClaim(accessToken, Localization.Messages.nl());

    public static Guid? GetUserId(string? accessToken) => ReadGuidClaim(accessToken, Localization.Messages.nL());

    private static Guid? ReadGuidClaim(string? accessToken, string claimName)
    {
        if (string.IsNullOrEmpty(accessToken)) return null;

        // Any token without exactly three segments, or with an empty middle segment, is rejected
        // before decoding is tried.
        var parts = accessToken.Split('.');
        if (parts.Length != 3 || parts[1].Length == 0) return null;

        try
        {
            // Maps the base64url alphabet back to standard base64 so Convert.FromBase64String
            // accepts it.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores the padding that base64url drops: a 10-character payload gives (4 - 10 % 4)
            // % 4 = 2, so it is padded to 12, while a 12-character payload gives (4 - 0) % 4 = 0
            // and stays as it is.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            var bytes = Convert.FromBase64String(payload);
            using var document = JsonDocument.Parse(bytes);
            // A payload that is not a JSON object, lacks the claim, or holds it as a non-string
            // value such as a number counts as no claim rather than an error.
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty(claimName, out var claim) ||
                claim.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            // Guid.Empty is treated the same as an unparsable value, so callers never receive an
            // all-zero id.
            return Guid.TryParse(claim.GetString(), out var parsed) && parsed != Guid.Empty
                ? parsed
                : null;
        }
        catch (Exception exception) when (exception is FormatException or
                                              JsonException or
                                              DecoderFallbackException)
        {
            return null;
        }
    }

    public static UserSession? GetIdentity(string accessToken)
    {
        // With no usable user id there is no identity at all, even when a session id claim is
        // present.
        if (GetUserId(accessToken) is not { } userId) return null;
        return new UserSession(userId, GetSessionId(accessToken));
    }
}

public readonly record struct UserSession(Guid UserId, Guid? SessionId)
{
    public override string ToString()
    {
        // Builds the text piece by piece from Localization.Messages values. AppendMembers always
        // returns true, so a space always comes before the closing brace.
        var builder = new StringBuilder();
        builder.Append(Localization.Messages.nN());
        builder.Append(Localization.Messages.L());
        if (AppendMembers(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool AppendMembers(StringBuilder builder)
    {
        builder.Append(Localization.Messages.nn());
        builder.Append(UserId);
        builder.Append(Localization.Messages.nO());
        builder.Append(SessionId);
        return true;
    }
}

public sealed class SessionTokenException : Exception
{
    /// <summary>
    /// The base message is chosen by whether any actual user id was found, not by the value of that
    /// id.
    /// </summary>
    public SessionTokenException(Guid expectedUserId, Guid? actualUserId) : base(actualUserId is null
        ? Localization.Messages.nm()
        : Localization.Messages.nM())
    {
        ExpectedUserId = expectedUserId;
        ActualUserId = actualUserId;
    }

    public Guid ExpectedUserId { get; }

    public Guid? ActualUserId { get; }
}

public sealed class TokenMismatchException : Exception
{
    public TokenMismatchException(Guid expectedUserId, Guid? actualUserId, Guid? expectedSessionId, Guid? actualSessionId)
    {
        ExpectedUserId = expectedUserId;
        ActualUserId = actualUserId;
        ExpectedSessionId = expectedSessionId;
        ActualSessionId = actualSessionId;
    }

    public Guid ExpectedUserId { get; }

    public Guid? ActualUserId { get; }

    public Guid? ExpectedSessionId { get; }

    public Guid? ActualSessionId { get; }

    /// <summary>
    /// Checks are ordered: a null ActualUserId wins, then an ActualUserId equal to ExpectedUserId, then everything
    /// else.
    /// </summary>
    public string Describe => ActualUserId is null
        ? Localization.Messages.ns()
        : ActualUserId == ExpectedUserId
            ? Localization.Messages.nS()
            : Localization.Messages.nr();
}

public static class ProblemDetailsReader
{
    /// <summary>
    /// Both out values stay empty whenever this returns false. It returns false if the exception is
    /// not an ApiException, if its Error is null, or if the error code is blank or equal to
    /// Localization.Messages.lm().
    /// </summary>
    public static bool TryGetProblemDetails(Exception exception, out string error, out string message)
    {
        error = string.Empty;
        message = string.Empty;

        var result = exception switch
        {
            ApiException apiException => apiException.Error,
            _ => null
        };
        if (result is null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(result.Error) || result.Error == Localization.Messages.lm())
        {
            return false;
        }

        error = result.Error;
        // Falls back to the exception's own Message when the payload has no usable message text.
        message = string.IsNullOrWhiteSpace(result.Message) ? exception.Message : result.Message;
        return true;
    }
}
