using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.AdvancedRequests;

/// <summary>
/// A query on one model type: the fields selected, the conditions, the order and the page.
/// </summary>
public class AdvancedRequestDTO
{
	[JsonPropertyName("type")] public string Type { get; set; } = "";
	[JsonPropertyName("fields")] public FieldDTO[] Fields { get; set; } = [];
	[JsonPropertyName("conditions")] public ConditionDTO[]? Conditions { get; set; }
	[JsonPropertyName("orderBy")] public OrderByDTO[] OrderBy { get; set; } = [];
	[JsonPropertyName("unique")] public bool Unique { get; set; }
	[JsonPropertyName("length")] public int Length { get; set; }
	[JsonPropertyName("start")] public int Start { get; set; }
	[JsonPropertyName("getTotal")] public bool GetTotal { get; set; }
}
