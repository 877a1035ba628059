/*
 * Request body carrying the session token, serialized as "token" and tagged SensitiveData.
 */
using System.Text.Json.Serialization;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;

namespace FENREVIA.Framework.Backend.RequestHandlers;

public class AuthenticateRequestDTO {
	[JsonPropertyName("token")] [SensitiveData] public string Token { get; set; } = "";
}
