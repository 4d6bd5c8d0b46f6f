/*
 * Shared types for the shell API. ApiError is the JSON error body, ApiException carries that body
 * together with the HTTP status code, and DiagnosticReport is a JSON body of optional description,
 * version, route, machine profile, log and extra-JSON strings.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace App.Configuration;
public sealed class ApiError
{
    /// <summary>
    /// Falls back to "unknown" when the body has no error field.
    /// </summary>
    [JsonPropertyName("error")] public string Error { get; init; } = "unknown";
    [JsonPropertyName("message")] public string Message { get; init; } = string.Empty;
    [JsonPropertyName("trace_id")] public string? TraceId { get; init; }
    /// <summary>
    /// Stays null when the server sends no retry delay.
    /// </summary>
    [JsonPropertyName("retry_after_seconds")] public int? RetryAfterSeconds { get; init; }
}
/// <summary>
/// ClockSync catches this during a status request and treats it as the clock check being
/// unavailable.
/// </summary>
public sealed class ApiException : Exception
{
    /// <summary>
    /// The exception's Message comes from the message argument, not from error.Message, so the two
    /// can differ.
    /// </summary>
    public ApiException(HttpStatusCode statusCode, ApiError error, string message)
        : base(message)
    {
        StatusCode = statusCode;
        Error = error;
    }
    public HttpStatusCode StatusCode { get; }
    public ApiError Error { get; }
    /// <summary>
    /// True only for HTTP 426.
    /// </summary>
    public bool IsUpgradeRequired => StatusCode == HttpStatusCode.UpgradeRequired;
}
public sealed class DiagnosticReport
{
    [JsonPropertyName("description")] public string? Description { get; init; }
    [JsonPropertyName("client_version")] public string? ClientVersion { get; init; }
    [JsonPropertyName("route")] public string? Route { get; init; }
    [JsonPropertyName("machine_profile")] public string? MachineProfile { get; init; }
    [JsonPropertyName("shell_log")] public string? ShellLog { get; init; }
    [JsonPropertyName("game_log")] public string? GameLog { get; init; }
    [JsonPropertyName("syringe_log")] public string? SyringeLog { get; init; }
    [JsonPropertyName("extra_json")] public string? ExtraJson { get; init; }
}
