/*
 * Negates only the first child condition and ignores any extra children. With no children it
 * renders "1 = 1", which matches every row.
 */
using System.Linq;

namespace FENREVIA.Framework.Backend.AdvancedRequests;

public class NotCondition(AdvancedRequestDTO requestDto, ConditionDTO conditionDTO) : Condition(requestDto, conditionDTO)
{
    override public string ToString()
    {
        if (ConditionDTO.Children == null || ConditionDTO.Children.Count() == 0)
            return "1 = 1";

        return $"(NOT {GetCondition(RequestDto, ConditionDTO.Children[0], Joins)})";
    }
}
