/*
 * Password reset request body holding the recovery key and the new password, both tagged
 * SensitiveData.
 */
using System.Text.Json.Serialization;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;

namespace FENREVIA.Framework.Backend.RequestHandlers;

public class ResetPasswordRequestDTO
{
	[JsonPropertyName("key")][SensitiveData] public string Key { get; set; } = "";
	[JsonPropertyName("password")][SensitiveData] public string Password { get; set; } = "";
}
