using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using FENREVIA.Framework.Backend.Data;
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers;
using Microsoft.EntityFrameworkCore;

namespace FENREVIA.Framework.Backend.Services;

/// <summary>
/// Minimal DTO sent by the client to capture an error.
/// </summary>
public class ErrorMonitoringCaptureInput
{
    [JsonPropertyName("message")]
    public string Message { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("stackTrace")]
    public string StackTrace { get; set; }

    [JsonPropertyName("source")]
    public string Source { get; set; }

    [JsonPropertyName("severity")]
    public string Severity { get; set; }

    [JsonPropertyName("environment")]
    public string Environment { get; set; }

    [JsonPropertyName("appVersion")]
    public string AppVersion { get; set; }

    [JsonPropertyName("userId")]
    public string UserId { get; set; }

    [JsonPropertyName("userUsername")]
    public string UserUsername { get; set; }

    [JsonPropertyName("userDisplayName")]
    public string UserDisplayName { get; set; }

    [JsonPropertyName("url")]
    public string Url { get; set; }

    [JsonPropertyName("route")]
    public string Route { get; set; }

    [JsonPropertyName("context")]
    public Dictionary<string, object> Context { get; set; }

    [JsonPropertyName("occurredAt")]
    public DateTime? OccurredAt { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; }
}

public class ErrorMonitoringCaptureResult
{
    [JsonPropertyName("isNewEvent")]
    public bool IsNewEvent { get; set; }

    [JsonPropertyName("eventId")]
    public string EventId { get; set; } = "";

    [JsonPropertyName("occurrenceId")]
    public string OccurrenceId { get; set; } = "";

    [JsonPropertyName("fingerprint")]
    public string Fingerprint { get; set; } = "";
}
