/*
 * Sort entry read from JSON. An omitted key keeps its default: empty field, "text" type, "ASC"
 * direction.
 */
using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.AdvancedRequests;

public class OrderByDTO
{
    [JsonPropertyName("field")]
    public string Field { get; set; } = "";
    [JsonPropertyName("type")]
    public string Type { get; set; } = "text";
    [JsonPropertyName("direction")]
    public string Direction { get; set; } = "ASC";
}
