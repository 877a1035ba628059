/*
 * Holds one condition-tree node as read from JSON: field, operator name, value, and children for
 * combinators. Value defaults to 0 and Operator to the empty string.
 */
using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.AdvancedRequests;

public class ConditionDTO
{
	public AdvancedRequestDTO AdvancedRequest { get; set; }
	[JsonPropertyName("field")] public string Field { get; set; }
	[JsonPropertyName("children")] public ConditionDTO[]? Children { get; set; }
	[JsonPropertyName("type")] public string? Type { get; set; }
	[JsonPropertyName("operator")] public string Operator { get; set; } = "";
	[JsonPropertyName("value")] public object Value { get; set; } = 0;
}
