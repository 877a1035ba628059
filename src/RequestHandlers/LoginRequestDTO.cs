/*
 * Login request body holding username and password, with only the password tagged SensitiveData.
 */
using System.Text.Json.Serialization;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;

namespace FENREVIA.Framework.Backend.RequestHandlers;

public class LoginRequestDTO
{
	[JsonPropertyName("username")] public string Username { get; set; } = "";
	[JsonPropertyName("password")][SensitiveData] public string Password { get; set; } = "";
}
