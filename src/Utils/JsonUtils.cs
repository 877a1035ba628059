using System.Text.Json;
using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.Utils;

/// <summary>
/// Utilities for handling JSON
/// </summary>
public static class JsonUtils
{
    /// <summary>
    /// One shared options instance is reused for all calls; ReferenceHandler.IgnoreCycles writes
    /// null in place of a repeated reference instead of throwing on object cycles.
    /// </summary>
    private static JsonSerializerOptions _JsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReferenceHandler = ReferenceHandler.IgnoreCycles
    };

    /// <summary>
    /// Options defining how JSON should be serialised and deserialised
    /// </summary>
    public static JsonSerializerOptions JsonOptions
    {
        get
        {
            return _JsonOptions;
        }
    }
}
