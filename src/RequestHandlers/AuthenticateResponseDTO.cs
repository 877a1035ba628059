/*
 * Reply to authentication: status defaults to Unknown and user stays null unless the handler sets
 * them.
 */
using System.Text.Json.Serialization;
using FENREVIA.Framework.Backend.Models;

namespace FENREVIA.Framework.Backend.RequestHandlers;

public class AuthenticateResponseDTO
{
	[JsonPropertyName("status")] public AuthenticateStatus Status { get; set; } = AuthenticateStatus.Unknown;
    [JsonPropertyName("user")] public User? User { get; set; } = null;
}
