/*
 * Renders a range test as field BETWEEN value, giving FormatValue " AND " as separator where other
 * conditions give ",", so the bounds held in Value sit either side of AND.
 */
using FENREVIA.Framework.Backend.Exceptions;
using FENREVIA.Framework.Backend.Utils;

namespace FENREVIA.Framework.Backend.AdvancedRequests;

public class BetweenCondition : Condition
{
	public BetweenCondition(AdvancedRequestDTO requestDto, ConditionDTO conditionDTO) :
		base(requestDto, conditionDTO)
	{
	}

	public override string ToString()
	{
		var typeName = RequestDto?.Type ?? "";
		return $"({AdvancedRequestHelpers.ResolveField(typeName, ConditionDTO.Field, Joins)} BETWEEN {MySqlUtils.FormatValue(ConditionDTO.Value, " AND ")})";
	}
}
