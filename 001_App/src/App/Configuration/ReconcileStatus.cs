/*
 * Deserialized response with a reconciliation state string and an integer waiting_on count.
 */
using System.Text.Json.Serialization;
namespace App.Configuration;
public sealed class ReconcileStatus
{
    [JsonPropertyName("reconciliation")] public string Reconciliation { get; init; } = string.Empty;
    [JsonPropertyName("waiting_on")] public int WaitingOn { get; init; }
}
