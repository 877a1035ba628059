/*
 * Reply to a recovery key check; status defaults to Unknown until set.
 */
using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.RequestHandlers;

public class CheckRecoveryKeyResponseDTO
{
	[JsonPropertyName("status")] public CheckRecoveryKeyStatus Status { get; set; } = CheckRecoveryKeyStatus.Unknown;
}
