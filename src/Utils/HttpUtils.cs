using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.Utils;

/// <summary>
/// HTTP utilities.
/// </summary>
public class HttpUtils
{
    /// <summary>
    /// Read request body and convert to string
    /// </summary>
    public static string ReadRequestBody(HttpListenerRequest request)
    {
        using var body = new MemoryStream();
        var buffer = new byte[81920];
        // Reads at most ContentLength64 bytes; a body with unknown length (-1) or zero length
        // yields an empty string.
        var remaining = request.ContentLength64;
        while (remaining > 0)
        {
            var read = request.InputStream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            // Stops early if the stream ends before the declared length, returning what was
            // received.
            if (read <= 0)
            {
                break;
            }
            body.Write(buffer, 0, read);
            remaining -= read;
        }

        // GetBuffer may be larger than the written data, so only body.Length bytes are decoded.
        return Encoding.UTF8.GetString(body.GetBuffer(), 0, (int)body.Length);
    }

    /// <summary>
    /// Write an HTTP error response
    /// </summary>
    public static void WriteErrorToResponse(HttpListenerResponse response, int statusCode, string errorName, string message)
    {
        response.StatusCode = statusCode;
        // Error bodies use the HttpError property names, not JsonUtils options.
        var bodyString = JsonSerializer.Serialize(new HttpError()
        {
            Error = errorName,
            Description = message
        });

        var body = Encoding.UTF8.GetBytes(bodyString);
        response.ContentType = "application/json";
        response.ContentEncoding = Encoding.UTF8;
        response.OutputStream.Write(body, 0, body.Length);
        // Closing sends the response; nothing can be written to it afterwards.
        response.Close();
    }

    /// <summary>
    /// Serialise data, write it as a success response and close HTTP response
    /// </summary>
    public static void WriteSuccessToResponse(HttpListenerResponse response, object data)
    {
        var bodyString = JsonSerializer.Serialize(data, JsonUtils.JsonOptions);
        WriteSuccessToResponse(response, bodyString);
    }

    /// <summary>
    /// Write a success response with an optional JSON body and close HTTP response
    /// </summary>
    public static void WriteSuccessToResponse(HttpListenerResponse response, string? data = null)
    {
        response.StatusCode = (int)HttpStatusCode.OK;

        // A null body leaves the 200 response empty with no content type set.
        if (data != null)
        {
            var body = Encoding.UTF8.GetBytes(data);
            response.ContentType = "application/json";
            response.ContentEncoding = Encoding.UTF8;
            response.OutputStream.Write(body, 0, body.Length);
        }

        response.Close();
    }

    /// <summary>
    /// Representation of an HTTP error response
    /// </summary>
    public class HttpError
    {
        /// <summary>
        /// Error type (CamelCase name of an Exception class without the "Exception" suffix, e.g. "NotFound")
        /// </summary>
        [JsonPropertyName("error")]
        public string Error { get; set; } = "UnknownError";

        /// <summary>
        /// Human readable description of this error
        /// </summary>
        [JsonPropertyName("description")]
        public string Description { get; set; } = "";
    }
}
