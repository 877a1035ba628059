/*
 * Renders "(<resolved field> IN (<values>))", with the values text returned by
 * MySqlUtils.FormatValue using a comma separator.
 */
using FENREVIA.Framework.Backend.Utils;

namespace FENREVIA.Framework.Backend.AdvancedRequests;

public class InCondition(AdvancedRequestDTO requestDto, ConditionDTO conditionDTO) : Condition(requestDto, conditionDTO)
{
    override public string ToString()
    {
        var type = RequestDto?.Type ?? "";
        return $"({AdvancedRequestHelpers.ResolveField(type, ConditionDTO.Field!, Joins)} IN ({MySqlUtils.FormatValue(ConditionDTO.Value, ",")}))";
    }
}
