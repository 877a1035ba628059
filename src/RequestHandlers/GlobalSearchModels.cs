/*
 * Carries a global search request and its reply: the request maps each type name to optional extra
 * conditions and ordering, and adds one search term and a per-type row limit; the reply groups
 * rows under the same type names and adds one summed count.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using FENREVIA.Framework.Backend.AdvancedRequests;

namespace FENREVIA.Framework.Backend.RequestHandlers
{
    public class TypeSearchDefinition
    {
        public ConditionDTO[]? Conditions { get; set; }
        public OrderByDTO[]? OrderBy { get; set; }
    }

    public class GlobalSearchRequestDTO
    {
        [JsonPropertyName("types")]
        public Dictionary<string, TypeSearchDefinition> Types { get; set; } = null!;

        [JsonPropertyName("searchTerm")]
        public string SearchTerm { get; set; } = "";

        [JsonPropertyName("limit")]
        public int? Limit { get; set; }
    }

    public class GlobalSearchResponseDTO
    {
        [JsonPropertyName("data")]
        public Dictionary<string, List<Dictionary<string, object?>>> Data { get; set; } = null!;

        [JsonPropertyName("count")]
        public long Count { get; set; }
    }
}
