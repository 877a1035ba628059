using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.RequestHandlers;

public class ResetPasswordResponseDTO
{
	/// <summary>
	/// Reports the password reset outcome; Unknown is the default.
	/// </summary>
	[JsonPropertyName("status")] public ResetPasswordStatus Status { get; set; } = ResetPasswordStatus.Unknown;
}
