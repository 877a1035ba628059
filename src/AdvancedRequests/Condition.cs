/*
 * Builds WHERE fragments from a condition tree. GetCondition maps each node's operator name to a
 * Condition or subclass carrying the SQL symbol, and ToString resolves the field and formats the
 * value into text. Every node shares one joins dictionary, which ResolveConditionFields fills
 * beforehand so the join clauses cover the dotted fields the conditions use.
 */
using FENREVIA.Framework.Backend.Utils;

namespace FENREVIA.Framework.Backend.AdvancedRequests;

public class Condition
{
	public AdvancedRequestDTO? RequestDto { get; set; }
	public string OperatorSymbol { get; set; }
	public ConditionDTO ConditionDTO { get; set; }
	public Dictionary<string, string> Joins { get; set; }

	/// <summary>
	/// Names match case-insensitively, and an unrecognised name, including the empty default, still
	/// yields an = comparison.
	/// </summary>
	public static Condition GetCondition(AdvancedRequestDTO? requestDto, ConditionDTO conditionDto, Dictionary<string, string> joins)
	{
		switch (conditionDto.Operator.ToLower())
		{
			case "lessthan":
				return new Condition(requestDto, conditionDto, "<") { Joins = joins };
			case "lessthanorequal":
			case "lessthanorequals":
				return new Condition(requestDto, conditionDto, "<=") { Joins = joins };
			case "equals":
				return new Condition(requestDto, conditionDto) { Joins = joins };
			case "notequals":
				return new Condition(requestDto, conditionDto, "<>") { Joins = joins };
			case "greaterthanorequal":
			case "greaterthanorequals":
				return new Condition(requestDto, conditionDto, ">=") { Joins = joins };
			case "greaterthan":
				return new Condition(requestDto, conditionDto, ">") { Joins = joins };
			case "like":
				return new Condition(requestDto, conditionDto, "LIKE") { Joins = joins };
			case "contains":
				// contains, notcontains, startswith and endswith rewrite the value into a LIKE
				// pattern, so "abc" becomes %abc% here; interpolation turns the value into a
				// string.
				return new Condition(requestDto, new ConditionDTO
				{
					Field = conditionDto.Field,
					Operator = "like",
					Value = $"%{conditionDto.Value}%"
				}, "LIKE") { Joins = joins };
			case "notcontains":
				return new Condition(requestDto, new ConditionDTO
				{
					Field = conditionDto.Field,
					Operator = "like",
					Value = $"%{conditionDto.Value}%"
				}, "NOT LIKE") { Joins = joins };
			case "startswith":
				return new Condition(requestDto, new ConditionDTO
				{
					Field = conditionDto.Field,
					Operator = "like",
					Value = $"{conditionDto.Value}%"
				}, "LIKE") { Joins = joins };
			case "endswith":
				return new Condition(requestDto, new ConditionDTO
				{
					Field = conditionDto.Field,
					Operator = "like",
					Value = $"%{conditionDto.Value}"
				}, "LIKE") { Joins = joins };
			case "notlike":
				return new Condition(requestDto, conditionDto, "NOT LIKE") { Joins = joins };
			case "inrange":
			case "between":
				return new BetweenCondition(requestDto, conditionDto) { Joins = joins };
			case "isnull":
				return new IsNullCondition(requestDto, conditionDto) { Joins = joins };
			case "isnotnull":
				return new IsNotNullCondition(requestDto, conditionDto) { Joins = joins };
			case "inarray":
			case "in":
				return new InCondition(requestDto, conditionDto) { Joins = joins };
			case "not":
				return new NotCondition(requestDto, conditionDto) { Joins = joins };
			case "and":
				return new CombinedCondition(requestDto, conditionDto) { Joins = joins };
			case "or":
				return new CombinedCondition(requestDto, conditionDto, " OR ") { Joins = joins };
			default:
				return new Condition(requestDto, conditionDto) { Joins = joins };
		}
	}

	/// <summary>
	/// The symbol defaults to = and joins to a fresh map; GetCondition replaces Joins through its
	/// initializer so all nodes share the request's map.
	/// </summary>
	public Condition(AdvancedRequestDTO? requestDto, ConditionDTO conditionDto, string operatorSymbol = "=",
		Dictionary<string, string>? joins = null)
	{
		RequestDto = requestDto;
		ConditionDTO = conditionDto;
		OperatorSymbol = operatorSymbol;
		Joins = joins ?? [];
	}

	/// <summary>
	/// Resolving the field here adds any join path it needs to Joins, so Joins must be the
	/// request's map for the alias to match an emitted join.
	/// </summary>
	public override string ToString()
	{
		var typeName = RequestDto?.Type ?? "";
		return $"({AdvancedRequestHelpers.ResolveField(typeName, ConditionDTO.Field, Joins)} {OperatorSymbol} {MySqlUtils.FormatValue(ConditionDTO.Value, ",")})";
	}

	/// <summary>
	/// Depth-first walk that resolves every node's field, combinator nodes included, purely to
	/// register join paths; the SQL text returned is discarded.
	/// </summary>
	public static void ResolveConditionFields(string typeName, ConditionDTO conditionDTO, Dictionary<string, string> joins)
	{
		AdvancedRequestHelpers.ResolveField(typeName, conditionDTO.Field, joins);

		if (conditionDTO.Children != null)
		{
			foreach (var child in conditionDTO.Children)
			{
				ResolveConditionFields(typeName, child, joins);
			}
		}
	}
}
