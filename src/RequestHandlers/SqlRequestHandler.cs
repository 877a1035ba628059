/*
 * Runs client-driven table queries: a subclass supplies an inner SELECT, and the handler wraps it
 * as derived table a, then applies the client's filters, sorting, paging, DISTINCT, aggregates and
 * row count. GetSql produces the inner query, and the entity variant builds it from the requested
 * columns through the advanced-request helpers. ExecuteOuterSql then runs up to three queries on
 * the context database. Identifiers are backtick-quoted, and order directions, operators and total
 * functions are checked against fixed lists.
 */
using FENREVIA.Framework.Backend.AdvancedRequests;
using FENREVIA.Framework.Backend.Exceptions;
using FENREVIA.Framework.Backend.Models;
using System.Text.Json.Serialization;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;
using SuperSocket.Channel;
using FENREVIA.Framework.Backend.Utils;

namespace FENREVIA.Framework.Backend.RequestHandlers
{
	/// <summary>
	/// Columns picks data columns unless ReturnColumns is set; ColumnTypes matches returned columns
	/// by position.
	/// </summary>
	public class SqlRequestDTO
	{
		[JsonPropertyName("columns")]
		public string[] Columns { get; set; }

		[JsonPropertyName("returnColumns")]
		public string[] ReturnColumns { get; set; }

		[JsonPropertyName("columnTypes")]
		public string[] ColumnTypes { get; set; }

		[JsonPropertyName("conditions")]
		public ConditionDTO[] Conditions { get; set; }

		[JsonPropertyName("orderBy")]
		public OrderByDTO[] OrderBy { get; set; }

		/// <summary>
		/// A Length of 0 or less means no LIMIT, and Start is then ignored.
		/// </summary>
		[JsonPropertyName("length")]
		public int Length { get; set; }

		[JsonPropertyName("start")]
		public int Start { get; set; }

		[JsonPropertyName("getCount")]
		public bool GetCount { get; set; }

		/// <summary>
		/// Maps a column name to count, sum, avg, min or max, in any letter case.
		/// </summary>
		[JsonPropertyName("totalColumns")]
		public Dictionary<string, string> TotalColumns { get; set; }

		[JsonPropertyName("unique")]
		public bool Unique { get; set; }
	}
	public class SqlResponseDTO
	{
		[JsonPropertyName("data")]
		public List<Dictionary<string, object>> Data { get; set; }

		/// <summary>
		/// Stays 0 unless GetCount was set.
		/// </summary>
		[JsonPropertyName("count")]
		public long Count { get; set; }

		/// <summary>
		/// Null when no TotalColumns were sent; otherwise the first row of the aggregate query.
		/// </summary>
		[JsonPropertyName("totals")]
		public Dictionary<string, object> Totals { get; set; }
	}


	[AuthenticationNeeded()]
	public class SqlRequestHandler : WebSocketRequestHandler<SqlRequestDTO, SqlResponseDTO>
	{
		private static readonly string[] TOTAL_COLUMN_FUNCTION_NAMES = new[] { "count", "sum", "avg", "min", "max" };
		private static Dictionary<string, string> OperatorsMapping = new Dictionary<string, string>()
		{
			{ "ISLESSTHAN", "<" },
			{ "ISLESSTHANOREQUAL", "<=" },
			{ "ISLESSTHANOREQUALS", "<=" },
			{ "LESSTHAN", "<" },
			{ "LESSTHANOREQUAL", "<=" },
			{ "LESSTHANOREQUALS", "<=" },
			{ "EQUAL", "=" },
			{ "EQUALS", "=" },
			{ "NOTEQUAL", "!=" },
			{ "NOTEQUALS", "!=" },
			{ "ISGREATERTHAN", ">" },
			{ "ISGREATERTHANOREQUAL", ">=" },
			{ "ISGREATERTHANOREQUALS", ">=" },
			{ "GREATERTHAN", ">" },
			{ "GREATERTHANOREQUAL", ">=" },
			{ "GREATERTHANOREQUALS", ">=" },
			{ "LIKE", "LIKE" },
			{ "NOTLIKE", "NOT LIKE" },
			{ "IN", "IN" },
			{ "INARRAY", "IN" },
		};

		private static string EscapeIdentifier(string name)
		{
			// Doubling backticks keeps a name inside a backtick-quoted identifier; null stays
			// null.
			return name?.Replace("`", "``");
		}

		private static string GetOrderDirection(string direction)
		{
			// A blank direction adds no keyword; anything else must be ASC or DESC after trimming
			// and uppercasing.
			if (string.IsNullOrWhiteSpace(direction))
				return "";
			var upper = direction.Trim().ToUpper();
			if (upper != "ASC" && upper != "DESC")
				throw new InvalidRequestException($"Invalid order direction: {direction}");
			return upper;
		}

		private static Dictionary<string, FieldDTO> AddMissingAliasToFields(Dictionary<string, FieldDTO> fields)
		{
			if(fields == null)
			{
				return null;
			}
			// A field with an empty alias is given its dictionary key as alias, e.g. key "total"
			// gives alias "total".
			return fields.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.WithAlias(string.IsNullOrEmpty(kvp.Value.FieldAlias) ? kvp.Key : kvp.Value.FieldAlias));
		}

		/// <summary>
		/// Requested columns plus required columns become fields; a name found in specialColumns
		/// uses that definition, and any other name is selected under its own name.
		/// </summary>
		public static string GetAdvancedRequestSql(string type, SqlRequestDTO request, Dictionary<string, FieldDTO> specialColumns = null, string[] requiredColumns = null)
		{
			var specialColumnsWithAliases = AddMissingAliasToFields(specialColumns);
			return AdvancedRequestHelpers.GetAdvancedRequestSql(new AdvancedRequestDTO
			{
				Type = type,
				Fields = (request.Columns ?? []).Concat(requiredColumns ?? []).Select(column =>
				{
					if(specialColumnsWithAliases != null && specialColumnsWithAliases.ContainsKey(column))
					{
						var field = specialColumnsWithAliases[column];
						// Only whitespace aliases reach this branch, because empty aliases were
						// already filled from the key.
						if(string.IsNullOrWhiteSpace(field.FieldAlias))
						{
							return new FieldDTO(field).WithAlias(column);
						}
						return field;
					}

					return new FieldDTO
					{
						FieldName = column,
						FieldAlias = column,
					};
				}).ToArray()
			});
		}
		/// <summary>
		/// By default the request is ignored, so subclasses may override either overload to supply
		/// the inner query.
		/// </summary>
		protected virtual string GetSql(SqlRequestDTO request)
		{
			return GetSql();
		}
		protected virtual string GetSql()
		{
			return @"SELECT 1;";
		}


		/// <summary>
		/// IFNULL fills nulls with this value, so they compare and sort as their column type; null
		/// or unknown types fall back to ''.
		/// </summary>
		private static string GetColumnTypeDefaultValue(string columnType)
		{
			switch (columnType)
			{
				case "text":
					return "''";
				case "number":
					return "0";
				case "date":
					return "NULL";
			}
			return "''";
		}

		private static string GetConditionString(ConditionDTO condition)
		{
			// Nulls are replaced before comparing, so a null text cell matches equals ''.
			string condField = $"IFNULL(a.`{EscapeIdentifier(condition.Field)}`, {GetColumnTypeDefaultValue(condition.Type)})";
			string Operator;
			switch (condition.Operator.ToUpper())
			{
				case "OR":
				case "AND":
					// Children are each wrapped in parentheses and joined with the operator as
					// sent, e.g. (c1) AND (c2).
					return $"({string.Join($") {condition.Operator} (", condition.Children.Select(GetConditionString))})";
				case "BETWEEN":
					return $"({condField} BETWEEN {condition.Value.FormatValue(" AND ")})";
				case "IN":
				case "INARRAY":
					return $"({condField} IN ({condition.Value.FormatValue(",")}))";
				case "ISNULL":
					// Null tests use the raw column, because IFNULL would hide the nulls being
					// tested.
					condField = $"a.`{EscapeIdentifier(condition.Field)}`";
					return $"({condField} IS NULL)";
				case "ISNOTNULL":
					condField = $"a.`{EscapeIdentifier(condition.Field)}`";
					return $"({condField} IS NOT NULL)";
				case "NOT":
					// Only the first child is negated; any other children are ignored.
					return $"(NOT ({GetConditionString(condition.Children[0])}))";
				case "CONTAINS":
					// CONCAT puts % on both sides for a substring match; STARTSWITH and ENDSWITH
					// put it on one side only.
					return $"({condField} LIKE CONCAT('%', {condition.Value.FormatValue(",")}, '%'))";
				case "NOTCONTAINS":
					return $"({condField} NOT LIKE CONCAT('%', {condition.Value.FormatValue(",")}, '%'))";
				case "STARTSWITH":
					return $"({condField} LIKE CONCAT({condition.Value.FormatValue(",")}, '%'))";
				case "ENDSWITH":
					return $"({condField} LIKE CONCAT('%', {condition.Value.FormatValue(",")}))";
				default:
					// Mapped words become SQL, e.g. ISGREATERTHAN becomes >. Other text passes
					// through only if its uppercase form is already a mapped value, such as < or
					// not like.
					Operator = OperatorsMapping.ContainsKey(condition.Operator.ToUpper()) ? OperatorsMapping[condition.Operator.ToUpper()] : condition.Operator;
					if (!OperatorsMapping.ContainsValue(Operator.ToUpper()))
						throw new InvalidRequestException($"Invalid condition operator: {condition.Operator}");
					return $"({condField} {Operator} {condition.Value.FormatValue(",")})";
			}
		}

		/// <summary>
		/// Wraps innerSql as table a and queries totals, then count, then rows. All three use the
		/// same WHERE clause, and only the row query is sorted and paged.
		/// </summary>
		public static SqlResponseDTO ExecuteOuterSql(RequestHandlerContext rhContext, string innerSql, SqlRequestDTO req)
		{
			// Top-level conditions are joined with AND, e.g. WHERE (c1) AND (c2); with none there
			// is no WHERE.
			var condition = (req.Conditions?.Length ?? 0) == 0 ? "" :
				$"WHERE ({string.Join(") AND (", req.Conditions?.Select(GetConditionString) ?? [])})";

			var orderBy = (req.OrderBy?.Length ?? 0) > 0 ?
				"ORDER BY " + string.Join(", ", req.OrderBy.Select(o => $"IFNULL(a.`{EscapeIdentifier(o.Field)}`, {GetColumnTypeDefaultValue(o.Type)}) {GetOrderDirection(o.Direction)}")) : "";

			// Length 20 and Start 40 give LIMIT 20 OFFSET 40, which is rows 41 to 60.
			var limitOffset = req.Length > 0 ?
				$"LIMIT {req.Length} OFFSET {req.Start}" : "";

			Dictionary<string, object> totals = null;
			if (req.TotalColumns != null)
			{
				// One bad function name fails the whole request before any SQL runs.
				var invalidColumnFunctionNames = req.TotalColumns.Keys.Where(key => !TOTAL_COLUMN_FUNCTION_NAMES.Contains(req.TotalColumns[key].ToLower()));
				if (invalidColumnFunctionNames.Any())
				{
					throw new InvalidRequestException("Invalid total column function names: " + string.Join(", ", invalidColumnFunctionNames.Select(key => req.TotalColumns[key])));
				}

				// For example, {"amount": "sum"} becomes SUM(a.`amount`) AS `amount`.
				var selected = string.Join(", ", req.TotalColumns.Keys.Select(key => $"{req.TotalColumns[key].ToUpper()}(a.`{EscapeIdentifier(key)}`) AS `{EscapeIdentifier(key)}`"));
				var totalsSql = $"SELECT {selected} FROM ({innerSql}) a {condition}";
				totals = rhContext.Database.ExecuteQuery(totalsSql).FirstOrDefault();
			}
			long count = 0;
			if (req.GetCount)
			{
				// Counts filtered rows without paging, and here DISTINCT spans all inner columns
				// rather than only the returned ones.
				var countSql = $"SELECT COUNT(*) FROM (SELECT {(req.Unique ? "DISTINCT" : "")} * FROM ({innerSql}) a {condition}) a";
				count = rhContext.Database.ExecuteScalar<long>(countSql);
			}
			var rows = new List<Dictionary<string, object>>();
			// ReturnColumns takes precedence; with neither set, no data query runs and Data is an
			// empty list.
			var columns = req.ReturnColumns ?? req.Columns ?? [];
			if (columns.Length > 0)
			{
				// A missing type at this index, or a shorter ColumnTypes, defaults to text.
				var selected = string.Join(", ", columns.Select((c, i) => $"IFNULL(a.`{EscapeIdentifier(c)}`, {GetColumnTypeDefaultValue(req.ColumnTypes?.ElementAtOrDefault(i) ?? "text")}) as `{EscapeIdentifier(c)}`"));
				var query = $"SELECT {(req.Unique ? "DISTINCT" : "")} {selected} FROM ({innerSql}) a {condition} {orderBy} {limitOffset}";
				rows = rhContext.Database.ExecuteQuery(query);
			}
			return new SqlResponseDTO()
			{
				Data = rows,
				Count = count,
				Totals = totals,
			};
		}
		/// <summary>
		/// All queries run synchronously, with no await.
		/// </summary>
		public override async Task<SqlResponseDTO> HandleRequest(RequestHandlerContext rhContext, SqlRequestDTO requestDto)
		{
			var sql = GetSql(requestDto);
			var result = ExecuteOuterSql(rhContext, sql, requestDto);
			return result;
		}
	}
	/// <summary>
	/// Builds the inner query from the entity type name and requested columns, with no special or
	/// required columns.
	/// </summary>
	public abstract class SqlRequestHandler<TEntity> : SqlRequestHandler where TEntity : BaseModel
	{
		protected override string GetSql(SqlRequestDTO request)
		{
			return GetAdvancedRequestSql(typeof(TEntity).Name, request);
		}

	}
}
