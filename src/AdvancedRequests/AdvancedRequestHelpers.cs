/*
 * Turns an advanced request (a type name with field, condition, ordering and paging lists) into
 * one MySQL SELECT, then runs it as a row query or as a scalar count. Each field resolves
 * recursively into SQL text. Operator fields become function or infix expressions over their
 * operands, constants become formatted literals, and dotted names become columns on the base alias
 * a or on a join alias. One path-to-alias dictionary is threaded through every resolution, the
 * condition tree included, and only after all of them is it turned into LEFT JOIN clauses.
 */
using System.Text.Json;
using FENREVIA.Framework.Backend.Exceptions;
using FENREVIA.Framework.Backend.RequestHandlers;
using FENREVIA.Framework.Backend.Utils;

namespace FENREVIA.Framework.Backend.AdvancedRequests;

public class AdvancedRequestHelpers
{
	public static string ResolveField(string typeName, string field, Dictionary<string, string> joins) =>
		ResolveField(typeName, new FieldDTO { FieldName = field }, joins);

	/// <summary>
	/// Operator is checked first, then ConstantValue, then FieldName, so a field carrying both an
	/// operator and a constant is treated as an operator field; a null name resolves as the empty
	/// string.
	/// </summary>
	public static string ResolveField(string typeName, FieldDTO field, Dictionary<string, string> joins)
	{
		if (field.Operator != null)
			return ResolveOperatorField(typeName, field, joins);

		if (field.ConstantValue != null)
		{
			object constant = field.ConstantValue;
			// Only single values pass as constants: CLR scalars, or JsonElement strings, numbers
			// and booleans as System.Text.Json yields them for object properties; JSON null,
			// arrays and objects are rejected.
			var isScalar = constant is string or int or long or float or double or decimal or DateTime or bool
				|| constant is JsonElement
				{
					ValueKind: JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False
				};

			if (!isScalar)
				throw new InvalidRequestException($"Invalid field constant value \"{constant}\"");

			return MySqlUtils.FormatValue(constant, ",");
		}

		return ResolveFieldByName(typeName, field.FieldName ?? "", joins);
	}

	/// <summary>
	/// With no Operands list, the field itself minus its operator is the sole operand, so
	/// {Operator: "SUM", FieldName: "price"} becomes SUM over the resolved price column; listed
	/// operands resolve recursively and may nest operators.
	/// </summary>
	private static string[] ResolveOperands(string typeName, FieldDTO field, Dictionary<string, string> joins) =>
		field.Operands?.Select(operand => ResolveField(typeName, operand, joins)).ToArray()
		?? [
			ResolveField(typeName, new FieldDTO
			{
				ConstantValue = field.ConstantValue,
				FieldName = field.FieldName,
				FieldAlias = field.FieldAlias,
				GroupBy = field.GroupBy
			}, joins)
		];

	private static void RequireAtLeast(string[] operands, int count, string operatorName)
	{
		if (operands.Length < count)
			throw new InvalidRequestException($"{operatorName} operator requires at least {count} operands");
	}

	private static void RequireExactly(string[] operands, int count, string operatorName)
	{
		if (operands.Length != count)
			throw new InvalidRequestException(
				$"{operatorName} operator requires exactly {count} operand{(count == 1 ? "" : "s")}");
	}

	/// <summary>
	/// Wraps each operand in parentheses and joins them with the symbol: A, B, C with "+" gives
	/// ((A) + (B) + (C)), and a single operand, as AND and OR allow, gives ((A)).
	/// </summary>
	private static string Chain(string[] operands, string symbol) =>
		"((" + string.Join($") {symbol} (", operands) + "))";

	private static string Compare(string[] operands, string symbol)
	{
		RequireExactly(operands, 2, symbol);
		return $"(({operands[0]}) {symbol} ({operands[1]}))";
	}

	/// <summary>
	/// Operands are resolved before the operator is checked. Names are matched upper-cased, while
	/// comparison symbols are matched literally and emitted as given; a null operator reaches the
	/// default case.
	/// </summary>
	public static string ResolveOperatorField(string typeName, FieldDTO field, Dictionary<string, string> joins)
	{
		var operands = ResolveOperands(typeName, field, joins);

		switch (field.Operator?.ToUpper())
		{
			case "ADD":
				RequireAtLeast(operands, 2, "ADD");
				return Chain(operands, "+");
			case "AND":
				RequireAtLeast(operands, 1, "AND");
				return Chain(operands, "AND");
			case "CONCAT":
				RequireAtLeast(operands, 2, "CONCAT");
				return "CONCAT((" + string.Join("), (", operands) + "))";
			case "COUNT":
				RequireExactly(operands, 1, "COUNT");
				return "COUNT(" + operands[0] + ")";
			case "DATE":
				RequireExactly(operands, 1, "DATE");
				return "DATE(" + operands[0] + ")";
			case "DATE_FORMAT":
				RequireExactly(operands, 2, "DATE_FORMAT");
				return $"DATE_FORMAT({operands[0]}, {operands[1]})";
			case "DIVIDE":
				RequireAtLeast(operands, 2, "DIVIDE");
				return Chain(operands, "/");
			case "GROUPCONCAT":
			case "GROUP_CONCAT":
				if (operands.Length != 2)
					throw new InvalidRequestException(
						"GROUP_CONCAT operator requires exactly 2 operands : field and separator");
				// MySQL accepts only a string literal after SEPARATOR, so the second operand has
				// to resolve to a string constant.
				return $"GROUP_CONCAT(({operands[0]}) SEPARATOR {operands[1]})";
			case "IF":
				RequireExactly(operands, 3, "IF");
				return $"IF(({operands[0]}), ({operands[1]}), ({operands[2]}))";
			case "IFNULL":
				RequireExactly(operands, 2, "IFNULL");
				return $"IFNULL(({operands[0]}), ({operands[1]}))";
			case "IN":
				RequireAtLeast(operands, 2, "IN");
				// The first operand is tested against all the rest: A, B, C gives ((A) IN ((B),
				// (C))).
				return $"(({operands[0]}) IN (({string.Join("), (", operands.Skip(1))})))";
			case "ISNULL":
				RequireExactly(operands, 1, "ISNULL");
				return "ISNULL(" + operands[0] + ")";
			case "ISNOTNULL":
				RequireExactly(operands, 1, "ISNOTNULL");
				return "NOT(ISNULL(" + operands[0] + "))";
			case "JSONOBJECT":
			case "JSON_OBJECT":
				RequireAtLeast(operands, 2, "JSONOBJECT");
				return "JSON_OBJECT((" + string.Join("), (", operands) + "))";
			case "LENGTH":
				RequireExactly(operands, 1, "LENGTH");
				return "LENGTH(" + operands[0] + ")";
			case "LIKE":
				RequireExactly(operands, 2, "LIKE");
				return $"(({operands[0]}) LIKE ({operands[1]}))";
			case "NOTLIKE":
			case "NOT LIKE":
				RequireExactly(operands, 2, "NOTLIKE");
				return $"(({operands[0]}) NOT LIKE ({operands[1]}))";
			case "MODULO":
				RequireAtLeast(operands, 2, "MODULO");
				return Chain(operands, "%");
			case "MULTIPLY":
				RequireAtLeast(operands, 2, "MULTIPLY");
				return Chain(operands, "*");
			case "NOT":
				RequireExactly(operands, 1, "NOT");
				return "NOT(" + operands[0] + ")";
			case "OR":
				RequireAtLeast(operands, 1, "OR");
				return Chain(operands, "OR");
			case "SUBTRACT":
				RequireAtLeast(operands, 2, "SUBTRACT");
				return Chain(operands, "-");
			case "SUM":
				RequireExactly(operands, 1, "SUM");
				return "SUM(" + operands[0] + ")";
			case "TRIM":
				RequireExactly(operands, 1, "TRIM");
				return "TRIM(" + operands[0] + ")";
			case "=":
			case "!=":
			case "<>":
			case ">":
			case "<":
			case ">=":
			case "<=":
				return Compare(operands, field.Operator!);
			default:
				throw new InvalidRequestException("Invalid FieldDTO operator " + field.Operator);
		}
	}

	/// <summary>
	/// A name without a dot, or any name when joins is null, maps to a column on the base alias a.
	/// For customer.address.city, the join path customer.address gets the next alias (t0, t1, … by
	/// count of known paths) unless it already has one. Foreign keys are then walked from typeName
	/// through customer and address to find the owning type, and the result is that alias plus the
	/// city column.
	/// </summary>
	public static string ResolveFieldByName(string typeName, string fieldName, Dictionary<string, string> joins)
	{
		var parts = fieldName.Split(".");
		if (joins == null || parts.Length == 1)
			return "a.`" + EscapeIdentifier(TypesManager.TryGetColumnName(typeName, fieldName)) + "`";

		var joinPath = string.Join(".", parts.Take(parts.Length - 1));
		if (!joins.ContainsKey(joinPath))
			joins.Add(joinPath, "t" + joins.Keys.Count);

		var joinAlias = joins[joinPath];
		var currentType = typeName;
		for (var i = 0; i < parts.Length - 1; i++)
			currentType = TypesManager.GetForeignKeyType(currentType, parts[i]);

		return joinAlias + ".`" + EscapeIdentifier(TypesManager.GetColumnName(currentType, parts[^1])) + "`";
	}

	/// <summary>
	/// Emits one LEFT JOIN per hop of the path. For customer.address with alias t0, the first hop
	/// joins as t0_0 on a, and the last hop takes the bare t0 on t0_0, which matches the alias
	/// ResolveFieldByName placed before the column.
	/// </summary>
	public static string BuildJoinClause(string typeName, string joinPath, string joinTableAlias)
	{
		var parts = joinPath.Split(".");
		var typeNames = new string?[parts.Length];
		// Each hop's type is resolved up front, because every join needs both its own table and
		// its parent's type.
		for (var i = 0; i < parts.Length; i++)
			typeNames[i] = TypesManager.GetForeignKeyType(i == 0 ? typeName : typeNames[i - 1] ?? "", parts[i]);

		return string.Join("\n", parts.Select((part, i) =>
		{
			var parentType = i > 0 ? typeNames[i - 1] ?? "" : typeName;
			var parentAlias = i > 0 ? $"{joinTableAlias}_{i - 1}" : "a";
			string tableName = TypesManager.GetTableName(typeNames[i] ?? "");
			var tableAlias = joinTableAlias + (i == parts.Length - 1 ? "" : $"_{i}");
			// keys[0] is compared on the joined table and keys[1] on the parent alias.
			string[] keys = TypesManager.GetForeignKeyId(parentType, part);
			return $"LEFT JOIN {tableName} {tableAlias} ON ({tableAlias}.{keys[0]}) = ({parentAlias}.{keys[1]})";
		}));
	}

	/// <summary>
	/// Doubling each backtick is how MySQL writes a literal backtick inside a backtick-quoted
	/// identifier; null becomes empty.
	/// </summary>
	private static string EscapeIdentifier(string? name) => (name ?? "").Replace("`", "``");

	/// <summary>
	/// The condition tree is walked only to register its join paths, and the join text is built
	/// last, so joins needed only by conditions are still emitted.
	/// </summary>
	public static ResolveFieldsAndJoinsResult ResolveFieldsAndJoins(string typeName, FieldDTO[] fields,
		ConditionDTO[]? conditions = null)
	{
		Console.WriteLine("Resolving fields {0} -> {1}", typeName, fields.ToString());

		var joins = new Dictionary<string, string>();
		var selects = new List<string>();
		var groupBys = new List<string>();
		var hasGroupBy = false;

		foreach (var field in fields)
		{
			var resolved = ResolveField(typeName, field, joins);
			// Each select is aliased by FieldAlias, falling back to FieldName; ORDER BY refers to
			// these aliases.
			selects.Add(resolved + " AS `" + EscapeIdentifier(field.FieldAlias ?? field.FieldName) + "`");
			// Fields flagged GroupBy stay out of the GROUP BY list and all other fields go in; the
			// clause exists only if at least one field is flagged.
			if (field.GroupBy != true)
				groupBys.Add(resolved);
			else
				hasGroupBy = true;
		}

		foreach (var condition in conditions ?? [])
			Condition.ResolveConditionFields(typeName, condition, joins);

		return new ResolveFieldsAndJoinsResult
		{
			JoinsText = string.Join("\n\n", joins.Select(pair => BuildJoinClause(typeName, pair.Key, pair.Value))),
			SelectText = string.Join(",\n", selects),
			GroupByText = hasGroupBy ? string.Join(",\n", groupBys) : null,
			Joins = joins
		};
	}

	/// <summary>
	/// Plain count mode swaps the select list for COUNT(*) and drops GROUP BY, ORDER BY and paging.
	/// The wrapped count calls back with includeLimits false, which keeps DISTINCT and grouping but
	/// omits paging.
	/// </summary>
	public static string GetAdvancedRequestSql(AdvancedRequestDTO request, bool count = false, bool includeLimits = true)
	{
		var selectsAndJoins = ResolveFieldsAndJoins(request.Type, request.Fields, request.Conditions);
		// Unique or grouped rows are counted on the rows the request gives, not on the table's rows
		if (count && (request.Unique || selectsAndJoins.GroupByText != null))
			return $"SELECT COUNT(*) as `count` FROM ({GetAdvancedRequestSql(request, includeLimits: false)}) c";
		var selectText = count ? "COUNT(*) as `count`" : selectsAndJoins.SelectText;
		var distinctText = request.Unique ? "DISTINCT " : "";
		var fromText = "\nFROM " + TypesManager.GetTableName(request.Type) + " a";
		var groupByText = "";
		var orderByText = "";
		var whereText = "";
		var offsetText = "";
		var limitText = "";

		if (request.Conditions != null && request.Conditions.Length != 0)
		{
			// Top-level conditions are ANDed; each resolves its fields against the joins map
			// filled by the earlier walk of the same tree.
			var conditionsText = string.Join("\n AND ", request.Conditions.Select(condition =>
				Condition.GetCondition(request, condition, selectsAndJoins.Joins).ToString()));
			whereText = "\nWHERE " + conditionsText;
		}

		if (!count && request.OrderBy.Length != 0)
		{
			// Direction is DESC only when it trims to DESC in any letter case; anything else, null
			// included, sorts ascending.
			orderByText = "\nORDER BY " + string.Join(", ", request.OrderBy.Select(orderBy =>
				"`" + EscapeIdentifier(orderBy.Field) + "` " +
				(string.Equals(orderBy.Direction?.Trim(), "DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC")));
		}

		if (!count && selectsAndJoins.GroupByText != null)
			groupByText = "\nGROUP BY " + selectsAndJoins.GroupByText;

		// Paging applies only for a positive Length: Length 20 with Start 40 gives LIMIT 20 OFFSET
		// 40.
		if (request.Length > 0 && !count && includeLimits)
		{
			limitText = $"\nLIMIT {request.Length}";
			offsetText = $" OFFSET {request.Start}";
		}

		return
			$"SELECT {distinctText} {selectText}{fromText}\n{selectsAndJoins.JoinsText} {whereText}{groupByText}{orderByText}{limitText}{offsetText}";
	}

	public static List<Dictionary<string, object>> ExecuteAdvancedRequest(RequestHandlerContext rhContext,
		AdvancedRequestDTO request)
	{
		var sql = GetAdvancedRequestSql(request);
		return rhContext.Database.ExecuteQuery(sql);
	}

	public static long GetAdvancedRequestCount(RequestHandlerContext rhContext, AdvancedRequestDTO request)
	{
		var sql = GetAdvancedRequestSql(request, true);
		return rhContext.Database.ExecuteScalar<long>(sql);
	}

	/// <summary>
	/// GroupByText is null when no field is flagged GroupBy; Joins is handed on so WHERE conditions
	/// reuse the same aliases.
	/// </summary>
	public class ResolveFieldsAndJoinsResult
	{
		public string? GroupByText { get; set; }
		public string SelectText { get; set; } = "";
		public string JoinsText { get; set; } = "";
		public Dictionary<string, string> Joins { get; set; } = [];
	}
}
