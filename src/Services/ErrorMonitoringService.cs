/*
 * Records a reported error as a grouped event plus a single occurrence. The caller passes the
 * current request context, an exception and a client-style input DTO. CaptureExceptionAsync takes
 * type, message and source from the input first and from the exception only when the input field
 * is null. It hashes them into a fingerprint and reuses or creates the matching event row,
 * updating its counters. It then adds an occurrence linked to that event, saves once, and returns
 * the ids in ErrorMonitoringCaptureResult.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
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

    /// <summary>
    /// Values here are sanitized through AuditLogService before storage, so keys matching the
    /// configured sensitive substrings are redacted.
    /// </summary>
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

/// <summary>
/// Stores captured errors: one ErrorMonitoringEvent per fingerprint (SHA-256 of type, message and
/// source) and one ErrorMonitoringOccurrence per capture.
/// </summary>
public static class ErrorMonitoringService
{
    public static async Task<ErrorMonitoringCaptureResult> CaptureExceptionAsync(
        RequestHandlerContext rhContext,
        Exception exception,
        ErrorMonitoringCaptureInput input)
    {
        var database = rhContext.Database!;
        var user = rhContext.UserSession?.User;
        // An empty string in the input is not null, so it is kept instead of falling back to the
        // exception's value.
        var type = input.Type ?? exception.GetType().FullName ?? exception.GetType().Name;
        var message = input.Message ?? exception.Message;
        var source = input.Source ?? exception.Source ?? string.Empty;
        var occurredAt = input.OccurredAt ?? DateTime.UtcNow;
        // Fields are joined with newlines so that type "ab" with message "c" hashes differently
        // from "a" with "bc"; the uppercase hex is lowered to 64 lowercase characters.
        var fingerprint = Convert.ToHexString(
            SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(type + "\n" + message + "\n" + source))).ToLowerInvariant();

        var monitoringEvent = await database.ErrorMonitoringEvents.FirstOrDefaultAsync(e => e.Fingerprint == fingerprint);
        var isNewEvent = monitoringEvent == null;
        // Severity, Environment, AppVersion and Status are only set here, so later captures with
        // the same fingerprint do not change them.
        if (monitoringEvent == null)
        {
            monitoringEvent = new ErrorMonitoringEvent
            {
                Fingerprint = fingerprint,
                Type = type,
                Message = message,
                Source = source,
                Severity = input.Severity ?? "error",
                Environment = input.Environment ?? Environment.Get("CI_ENVIRONMENT_NAME", "dev"),
                AppVersion = input.AppVersion,
                Status = input.Status ?? "open",
                FirstSeenAt = occurredAt
            };
            database.ErrorMonitoringEvents.Add(monitoringEvent);
        }
        // Runs for new and existing events alike, so the count is incremented on every capture,
        // including the first.
        monitoringEvent.LastSeenAt = occurredAt;
        monitoringEvent.OccurrenceCount++;

        var occurrence = new ErrorMonitoringOccurrence
        {
            Event = monitoringEvent,
            Message = message,
            StackTrace = input.StackTrace ?? exception.StackTrace,
            ContextJson = JsonSerializer.Serialize(AuditLogService.SanitizeForMetadata(input.Context)),
            Url = input.Url,
            Route = input.Route,
            IdUser = Guid.TryParse(input.UserId, out var userId) ? userId : user?.Id,
            UserUsername = input.UserUsername ?? user?.Username,
            UserDisplayName = input.UserDisplayName ?? user?.Name,
            OccurredAt = occurredAt
        };
        database.ErrorMonitoringOccurrences.Add(occurrence);
        // The event and the occurrence go through this one save, and the result is built
        // afterwards so it reports their stored ids.
        await database.SaveChangesAsync();

        return new ErrorMonitoringCaptureResult
        {
            IsNewEvent = isNewEvent,
            EventId = monitoringEvent.Id.ToString(),
            OccurrenceId = occurrence.Id.ToString(),
            Fingerprint = fingerprint
        };
    }
}
