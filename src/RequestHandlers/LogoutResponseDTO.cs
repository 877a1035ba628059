/*
 * Reply to logout; status defaults to Unknown until the handler sets it.
 */
using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.RequestHandlers;

public class LogoutResponseDTO
{
	[JsonPropertyName("status")] public LogoutStatus Status { get; set; } = LogoutStatus.Unknown;
}
