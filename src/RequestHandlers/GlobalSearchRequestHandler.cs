/*
 * Runs one search per requested type and merges the results into a single reply keyed by type
 * name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;

namespace FENREVIA.Framework.Backend.RequestHandlers
{
    [AuthenticationNeeded]
    public class GlobalSearchRequestHandler : WebSocketRequestHandler<GlobalSearchRequestDTO, GlobalSearchResponseDTO>
    {
        public override async Task<GlobalSearchResponseDTO> HandleRequest(
            RequestHandlerContext rhContext,
            GlobalSearchRequestDTO requestDto)
        {
            var data = new Dictionary<string, List<Dictionary<string, object?>>>();
            long totalCount = 0;

            foreach (var kvp in requestDto.Types)
            {
                var type = kvp.Key;
                var typeDef = kvp.Value;
                // Every type gets the same term and limit, with 5 when no limit is given;
                // conditions and ordering come from that type's own entry.
                var response = GlobalSearchTypesManager.SearchForType(rhContext, type, requestDto.SearchTerm, typeDef.Conditions, typeDef.OrderBy, requestDto.Limit ?? 5);
                // A type with no response still appears, with an empty list, and adds nothing to
                // the count; the counts of the other types are summed, so totals of 12 and 3 give
                // 15.
                data[type] = response?.Data ?? new List<Dictionary<string, object?>>();
                totalCount += response?.Count ?? 0;
            }

            return new GlobalSearchResponseDTO
            {
                Data = data,
                Count = totalCount
            };
        }
    }
}
