/*
 * Works out how long to wait before retrying and whether a failure is worth retrying. ComputeDelay
 * takes a fixed backoff step for the attempt number and raises it to a server Retry-After value
 * when that is larger. GetRetryAfter supplies that value, and ClampDelay limits it to five
 * minutes. ClassifyFailure sorts an exception into Transient, Permanent or AlreadyClosed.
 */
using App.Configuration;
using TorveNo.Shell.Core.HttpApi;

namespace App.Services;

public static class RetryPolicy
{
    public static TimeSpan RetryWindow { get; } = TimeSpan.FromMinutes(18);
    /// <summary>
    /// Attempt 1 waits 5s, 2 waits 10s, 3 waits 20s, 4 waits 40s and 5 waits 60s. Attempt 6 and
    /// later wait MaxBackoff (90s).
    /// </summary>
    private static readonly TimeSpan[] BackoffBase =
    {
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(20),
        TimeSpan.FromSeconds(40),
        TimeSpan.FromSeconds(60),
    };
    public static TimeSpan MaxBackoff { get; } = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan RetryAfterCap = TimeSpan.FromMinutes(5);

    public static TimeSpan ComputeDelay(int attempt, TimeSpan? retryAfter = null)
    {
        // Attempts of zero or below are treated as attempt 1. For example, attempt 3 with a 30s
        // Retry-After gives a 20s step, which rises to 30s. Attempt 7 with a 10-minute Retry-After
        // is clamped to 5 minutes, which exceeds 90s, so the result is 5 minutes.
        var computed = attempt <= 1 ? BackoffBase[0]
            : attempt <= BackoffBase.Length ? BackoffBase[attempt - 1]
            : MaxBackoff;
        if (ClampDelay(retryAfter) is { } boundedRetryAfter && boundedRetryAfter > computed)
            computed = boundedRetryAfter;
        return computed;
    }

    /// <summary>
    /// A missing, zero or negative value gives null, which means no server hint. Any value above
    /// five minutes is cut to five minutes.
    /// </summary>
    public static TimeSpan? ClampDelay(TimeSpan? retryAfter) =>
        !retryAfter.HasValue || retryAfter.Value <= TimeSpan.Zero
            ? null
            : retryAfter.Value > RetryAfterCap
                ? RetryAfterCap
                : retryAfter.Value;

    /// <summary>
    /// Returns a value only for an ApiException whose Error is non-null and whose RetryAfterSeconds
    /// is positive; every other case gives null.
    /// </summary>
    public static TimeSpan? GetRetryAfter(Exception exception)
    {
        if (exception is not ApiException
            {
                Error.RetryAfterSeconds: > 0 and var seconds,
            })
        {
            return null;
        }

        return TimeSpan.FromSeconds(seconds);
    }

    public static FailureKind ClassifyFailure(Exception exception)
    {
        // This exception always counts as Transient and is checked before the status-code rules.
        if (exception is TokenMismatchException)
            return FailureKind.Transient;
        if (exception is ApiException apiException)
        {
            var status = (int)apiException.StatusCode;
            // A 409 means success-equivalent only when the error code is exactly
            // MatchAlreadyClosed (ordinal, case-sensitive); every other conflict is Permanent.
            if (status == 409)
                return string.Equals(apiException.Error?.Error, ApiErrorCodes.MatchAlreadyClosed, StringComparison.Ordinal)
                    ? FailureKind.AlreadyClosed
                    : FailureKind.Permanent;
            // Auth expiry, timeouts, too-early, upgrade, rate limiting and all 5xx are retried;
            // remaining 4xx codes are Permanent.
            if (status is 401 or 408 or 425 or 426 or 429 || status >= 500)
                return FailureKind.Transient;
            return FailureKind.Permanent;
        }
        // Cancellation, network, I/O, timeout and JSON parse failures are retried.
        // TaskCanceledException is included because it derives from OperationCanceledException.
        if (exception is OperationCanceledException or HttpRequestException or System.IO.IOException
            or TimeoutException or System.Text.Json.JsonException)
        {
            return FailureKind.Transient;
        }
        return FailureKind.Permanent;
    }
}
