/*
 * Request body holding the recovery key under JSON name "key", tagged SensitiveData.
 */
using System.Text.Json.Serialization;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;

namespace FENREVIA.Framework.Backend.RequestHandlers;

public class CheckRecoveryKeyRequestDTO 
{
	[JsonPropertyName("key")][SensitiveData] public string Key { get; set; } = "";
}
