/*
 * Login reply: status defaults to Unknown, the token (tagged SensitiveData) defaults to empty and
 * user to null until a handler fills them.
 */
using System.Text.Json.Serialization;
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;

namespace FENREVIA.Framework.Backend.RequestHandlers;

public class LoginResponseDTO
{
	[JsonPropertyName("status")] public LoginStatus Status { get; set; } = LoginStatus.Unknown;
	[JsonPropertyName("token")][SensitiveData] public string Token { get; set; } = "";
	[JsonPropertyName("user")] public User? User { get; set; } = null;
}
