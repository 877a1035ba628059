using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend;

/// <summary>
/// RequestError returns to the client if a request triggers an exception.
/// </summary>
public class RequestError
{
    /// <summary>
    /// A field indicating whether the request failed (negative) or succeeded (positive). If it is 0, the status is neutral, and the meaning of error must be handled by the client on a case by case basis.
    /// </summary>
    [JsonPropertyName("status")]
    public int Status { get; set; } = -2;

    /// <summary>
    /// Error type (CamelCase name of an Exception class without the "Exception" suffix, e.g. "NotFound")
    /// </summary>
    [JsonPropertyName("error")]
    public string Error { get; set; } = "InternalError";

    /// <summary>
    /// Human readable description of this error
    /// </summary>
    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}
