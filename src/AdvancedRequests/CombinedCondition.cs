/*
 * Joins the children of an and/or node with the operator inside parentheses, each built through
 * GetCondition; with no children it yields the always-true (1 = 1).
 */
namespace FENREVIA.Framework.Backend.AdvancedRequests;

public class CombinedCondition(AdvancedRequestDTO requestDto, ConditionDTO conditionDTO,
	string operatorSymbol = " AND ")
	: Condition(requestDto, conditionDTO, operatorSymbol)
{
	public override string ToString() =>
		ConditionDTO.Children == null
			? "(1 = 1)"
			: "(" + string.Join(OperatorSymbol, ConditionDTO.Children.Select(child => GetCondition(RequestDto, child, Joins))
				.ToArray() ?? []) + ")";
}
