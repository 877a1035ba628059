using System.Collections;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;

namespace FENREVIA.Framework.Backend.Services;

/// <summary>
/// Best-effort audit log capture helper.
///
/// This helper must never break the primary request flow. Persistence failures are caught,
/// written to stdout like other supporting services, and then swallowed.
/// </summary>
public static class AuditLogService
{
    public static AuditLogOptions Options { get; private set; } = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string RedactedValue => Options.Redaction.RedactedValue;

    public static void Configure(Action<AuditLogOptions> configure)
    {
        if (configure == null) throw new ArgumentNullException(nameof(configure));
        configure(Options);
    }

    /// <summary>
    /// Reusable save action helper for future insert/update/copy handlers.
    /// </summary>
    public static string GetSaveAction(Guid entityId, Guid? copyOfId = null)
    {
        if (copyOfId.HasValue && copyOfId.Value != Guid.Empty)
        {
            return "copy";
        }

        return entityId == Guid.Empty ? "create" : "update";
    }

    /// <summary>
    /// Converts an optional Guid identifier into a persisted string.
    /// </summary>
    public static string? ToEntityId(Guid? id)
    {
        return id.HasValue && id.Value != Guid.Empty ? id.Value.ToString() : null;
    }

    /// <summary>
    /// Reusable helper for the current request handler name.
    /// </summary>
    public static string GetRequestHandlerName(object requestHandler)
    {
        return requestHandler.GetType().Name;
    }

    /// <summary>
    /// Persists an audit log using the current request context and raw Model-backed persistence.
    /// </summary>
    public static async Task LogAsync(RequestHandlerContext rhContext, AuditLogWriteOptions options)
    {
        if (!Options.Write.Enabled) return;

        try
        {
            var writeSettings = Options.Write;
            var user = rhContext.UserSession?.User;
            var metadataJson = Serialize(SanitizeForMetadata(options.Metadata));
            metadataJson = EnforceMetadataSize(metadataJson, writeSettings.MetadataJsonMaxBytes);

            var auditLog = new AuditLog
            {
                Action = Truncate(options.Action, writeSettings.ActionMaxLength) ?? "unknown",
                EntityType = Truncate(options.EntityType, writeSettings.EntityTypeMaxLength) ?? "unknown",
                EntityId = Truncate(options.EntityId, writeSettings.EntityIdMaxLength),
                CorrelationId = rhContext.CorrelationId == Guid.Empty ? null : rhContext.CorrelationId,
                RequestHandler = Truncate(options.RequestHandler, writeSettings.RequestHandlerMaxLength),
                IdUser = user?.Id,
                IdUserSession = rhContext.UserSessionId,
                Username = Truncate(user?.Username, writeSettings.UsernameMaxLength),
                DisplayName = Truncate(user?.Name, writeSettings.DisplayNameMaxLength),
                Success = options.Success,
                Message = options.Message,
                MetadataJson = metadataJson,
            };

            rhContext.Database.GetDbSet<AuditLog>().Add(auditLog);
            await rhContext.Database.SaveChangesAsync();
            rhContext.HasWrittenAuditLog = true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[AUDIT] Failed to persist audit log: " + ex.Message);
        }
    }

    public static string? EnforceMetadataSize(string? metadataJson, int maxBytes)
    {
        if (maxBytes <= 0 || metadataJson == null) return metadataJson;

        var actualSize = System.Text.Encoding.UTF8.GetByteCount(metadataJson);
        if (actualSize <= maxBytes) return metadataJson;

        return JsonSerializer.Serialize(new
        {
            truncated = true,
            size = actualSize,
            maxBytes
        }, JsonOptions);
    }

    public static object? SanitizeForMetadata(object? metadata)
    {
        return SanitizeValue(metadata, new HashSet<object>(ReferenceEqualityComparer.Instance));
    }

    private static string? Serialize(object? metadata)
    {
        if (metadata == null) return null;

        try
        {
            return JsonSerializer.Serialize(metadata, JsonOptions);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[AUDIT] Failed to serialize metadata: " + ex.Message);
            return null;
        }
    }

    private static string? Truncate(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value)) return value;
        return value.Length <= maxLength ? value : value[..maxLength];
    }

    private static object? SanitizeValue(object? value, HashSet<object> visited)
    {
        if (value == null) return null;

        if (value is JsonElement element) return SanitizeJsonElement(element);
        if (value is JsonDocument document) return SanitizeJsonElement(document.RootElement);

        var type = value.GetType();
        if (IsSimpleType(type))
        {
            return type.IsEnum ? value.ToString() : value;
        }

        if (value is IDictionary dictionary)
        {
            if (!visited.Add(value)) return "[CIRCULAR_REFERENCE]";
            try
            {
                var result = new Dictionary<string, object?>();
                foreach (DictionaryEntry entry in dictionary)
                {
                    var key = entry.Key?.ToString() ?? string.Empty;
                    result[key] = IsSensitiveName(key) ? RedactedValue : SanitizeValue(entry.Value, visited);
                }
                return result;
            }
            finally
            {
                visited.Remove(value);
            }
        }

        if (value is IEnumerable enumerable && value is not string)
        {
            if (!visited.Add(value)) return "[CIRCULAR_REFERENCE]";
            try
            {
                return enumerable.Cast<object?>().Select(item => SanitizeValue(item, visited)).ToArray();
            }
            finally
            {
                visited.Remove(value);
            }
        }

        if (!visited.Add(value)) return "[CIRCULAR_REFERENCE]";
        try
        {
        var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        var result = new Dictionary<string, object?>();

        foreach (var property in properties)
        {
            if (!property.CanRead || property.GetIndexParameters().Length > 0) continue;
            if (property.GetCustomAttribute<JsonIgnoreAttribute>() != null) continue;

            var propertyName = property.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ?? property.Name;
            if (property.GetCustomAttribute<SensitiveDataAttribute>() != null || IsSensitiveName(property.Name) || IsSensitiveName(propertyName))
            {
                result[propertyName] = RedactedValue;
                continue;
            }

            object? propertyValue;
            try
            {
                propertyValue = property.GetValue(value);
            }
            catch
            {
                propertyValue = "[UNAVAILABLE]";
            }
            result[propertyName] = SanitizeValue(propertyValue, visited);
        }

            return result;
        }
        finally
        {
            visited.Remove(value);
        }
    }

    private static object? SanitizeJsonElement(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var dict = new Dictionary<string, object?>();
                foreach (var prop in element.EnumerateObject())
                {
                    dict[prop.Name] = IsSensitiveName(prop.Name)
                        ? RedactedValue
                        : SanitizeJsonElement(prop.Value);
                }
                return dict;
            case JsonValueKind.Array:
                return element.EnumerateArray().Select(SanitizeJsonElement).ToArray();
            case JsonValueKind.String:
                return element.GetString();
            case JsonValueKind.Number:
                if (element.TryGetInt64(out var l)) return l;
                if (element.TryGetDecimal(out var d)) return d;
                return element.GetDouble();
            case JsonValueKind.True:
            case JsonValueKind.False:
                return element.GetBoolean();
            case JsonValueKind.Undefined:
            case JsonValueKind.Null:
                return null;
            default:
                return element.ToString();
        }
    }

    private static bool IsSimpleType(Type type)
    {
        return type.IsPrimitive
            || type.IsEnum
            || type == typeof(string)
            || type == typeof(decimal)
            || type == typeof(Guid)
            || type == typeof(DateTime)
            || type == typeof(DateTimeOffset)
#if NET6_0_OR_GREATER
            || type == typeof(DateOnly)
            || type == typeof(TimeOnly)
#endif
            || type == typeof(TimeSpan);
    }

    private static bool IsSensitiveName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;

        var normalized = name.Trim().ToLowerInvariant();
        var substrings = Options.Redaction.SensitiveSubstrings;
        for (var i = 0; i < substrings.Count; i++)
        {
            if (normalized.Contains(substrings[i], StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }
}
