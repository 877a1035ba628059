/*
 * Renders "(<resolved field> IS NULL)", resolving against the request's type, or an empty type
 * name when there is no request.
 */
namespace FENREVIA.Framework.Backend.AdvancedRequests;

public class IsNullCondition(AdvancedRequestDTO requestDto, ConditionDTO conditionDTO) : Condition(requestDto, conditionDTO)
{
    override public string ToString()
    {
        var type = RequestDto?.Type ?? "";
        return $"({AdvancedRequestHelpers.ResolveField(type, ConditionDTO.Field!, Joins)} IS NULL)";
    }
}
