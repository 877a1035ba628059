/*
 * Base request handler that answers tabular queries for one audit-log entity type, with subclasses
 * supplying the source, field predicates, ordering, column projection and row mapping.
 * HandleRequest folds the nested condition tree into one WHERE predicate, then either returns
 * sorted distinct values of one column or counts the filtered rows and returns a page. Paging
 * selects ordered Ids first, then loads those entities in a second query and restores page order.
 * Separately built predicates are joined by rebinding their bodies onto one shared parameter.
 */
using FENREVIA.Framework.Backend.AdvancedRequests;
using FENREVIA.Framework.Backend.Models;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace FENREVIA.Framework.Backend.RequestHandlers.AuditLogs
{
	/// <summary>
	/// Generic handler that implements the DataTaBLE advanced request contract.
	/// Subclasses only provide the EF query source and the query builder for their model.
	/// </summary>
	public abstract class AuditLogQueryHandlerBase<T> : SqlRequestHandler where T : BaseModel
	{
		/// <summary>
		/// Upper bound on values returned by a unique request, also used when no positive Length is
		/// given.
		/// </summary>
		protected const int DefaultUniqueValuesLimit = 1000;

		/// <summary>
		/// Provides the queryable source for the concrete audit-log entity.
		/// </summary>
		protected abstract IQueryable<T> GetSource(RequestHandlerContext rhContext);

		/// <summary>
		/// Converts one DataTaBLE condition into an entity predicate.
		/// </summary>
		protected abstract Expression<Func<T, bool>> BuildConditionPredicate(string field, string operation, object? rawValue);

		/// <summary>
		/// Applies the OrderByDTO contract to the query.
		/// </summary>
		protected abstract IQueryable<T> ApplyOrderBy(IQueryable<T> query, OrderByDTO[]? orderBy);

		/// <summary>
		/// Selects one column as string for unique/distinct responses.
		/// </summary>
		protected abstract IQueryable<string?>? SelectColumnAsString(IQueryable<T> query, string column);

		/// <summary>
		/// Converts an entity into a response row.
		/// </summary>
		protected abstract Dictionary<string, object?> MapRow(T entity);

		public override async Task<SqlResponseDTO> HandleRequest(RequestHandlerContext rhContext, SqlRequestDTO requestDto)
		{
			// Rows are only read, so EF does not track them; the filter also applies to unique
			// requests.
			IQueryable<T> query = GetSource(rhContext).AsNoTracking();
			query = ApplyConditions(query, requestDto.Conditions);

			// A unique flag without return columns falls through to normal paging; only the first
			// return column is used.
			if (requestDto.Unique && requestDto.ReturnColumns != null && requestDto.ReturnColumns.Length > 0)
			{
				return await HandleUniqueRequest(query, requestDto);
			}

			// Counted before paging, so Count is the full match total, not the page size.
			long filteredCount = await query.LongCountAsync();

			// Page only Guid identifiers first, then each selected entity is materialized by its key.
			IQueryable<Guid> pageIdsQuery = ApplyOrderBy(query, requestDto.OrderBy).Select(row => row.Id);
			// Start or Length at or below zero means no skip or no limit; Start 20, Length 10
			// yields the 21st through 30th Ids.
			if (requestDto.Start > 0)
			{
				pageIdsQuery = pageIdsQuery.Skip(requestDto.Start);
			}
			if (requestDto.Length > 0)
			{
				pageIdsQuery = pageIdsQuery.Take(requestDto.Length);
			}

			List<Guid> pageIds = await pageIdsQuery.ToListAsync();
			// An empty page skips the second query; Contains on the Id list loses the ordering,
			// which is restored below.
			List<T> entities = pageIds.Count == 0
				? new List<T>()
				: await GetSource(rhContext).AsNoTracking()
					.Where(row => pageIds.Contains(row.Id))
					.ToListAsync();
			Dictionary<Guid, T> entitiesById = entities.ToDictionary(row => row.Id);
			// Rebuilds rows in pageIds order; an Id absent from the second query, such as a row
			// deleted in between, is dropped instead of failing the lookup.
			List<T> page = pageIds.Where(entitiesById.ContainsKey).Select(id => entitiesById[id]).ToList();
			List<Dictionary<string, object?>> data = page.Select(MapRow).ToList();

			return new SqlResponseDTO
			{
				Data = data,
				Count = filteredCount,
				Totals = BuildTotals(requestDto.TotalColumns, filteredCount),
			};
		}

		private async Task<SqlResponseDTO> HandleUniqueRequest(IQueryable<T> query, SqlRequestDTO requestDto)
		{
			string column = requestDto.ReturnColumns[0];
			IQueryable<string?>? values = SelectColumnAsString(query, column);
			if (values == null)
			{
				return new SqlResponseDTO
				{
					Data = new List<Dictionary<string, object?>>(),
					Count = 0,
				};
			}

			IQueryable<string?> distinctValues = values.Distinct();
			// Only the first OrderBy direction counts; DESC in any case sorts descending, anything
			// else, including no ordering, ascending.
			string? direction = requestDto.OrderBy?.FirstOrDefault()?.Direction;
			IQueryable<string?> ordered = string.Equals(direction, "DESC", StringComparison.OrdinalIgnoreCase)
				? distinctValues.OrderByDescending(value => value)
				: distinctValues.OrderBy(value => value);

			if (requestDto.Start > 0)
			{
				ordered = ordered.Skip(requestDto.Start);
			}

			// Always prevent an accidental unlimited enumeration when DataTaBLE omits length.
			int limit = requestDto.Length > 0 ? Math.Min(requestDto.Length, DefaultUniqueValuesLimit) : DefaultUniqueValuesLimit;
			// Length 50 takes 50, Length 5000 takes 1000, Length 0 takes 1000.
			ordered = ordered.Take(limit);

			// Null values appear as empty strings, and Count is the number of values returned, not
			// the total distinct count.
			List<Dictionary<string, object?>> data = (await ordered.ToListAsync())
				.Select(value => new Dictionary<string, object?>
				{
					[column] = value ?? string.Empty
				})
				.ToList();

			return new SqlResponseDTO
			{
				Data = data,
				Count = data.Count,
			};
		}

		/// <summary>
		/// Converts the nested request contract into a single WHERE predicate.
		/// Top-level conditions are combined with AND; AND/OR/NOT nodes combine their children,
		/// every other node is a field/operator/value leaf.
		/// </summary>
		private IQueryable<T> ApplyConditions(IQueryable<T> query, ConditionDTO[]? conditions)
		{
			if (conditions == null || conditions.Length == 0)
			{
				return query;
			}

			Expression<Func<T, bool>>? predicate = null;
			foreach (ConditionDTO condition in conditions)
			{
				Expression<Func<T, bool>>? conditionPredicate = BuildPredicate(condition);
				// Null conditions and blank-field leaves yield no predicate and are skipped; if
				// all are skipped the query stays unfiltered.
				if (conditionPredicate == null)
				{
					continue;
				}

				predicate = predicate == null
					? conditionPredicate
					: Combine(predicate, conditionPredicate, Expression.AndAlso);
			}

			return predicate == null ? query : query.Where(predicate);
		}

		private Expression<Func<T, bool>>? BuildPredicate(ConditionDTO? condition)
		{
			if (condition == null)
			{
				return null;
			}

			// Upper-casing is only for matching keywords; leaves receive the trimmed operator in
			// its original casing.
			string normalizedOperator = condition.Operator?.Trim() ?? string.Empty;
			string switchValue = normalizedOperator.ToUpperInvariant();
			// Children are joined left to right with one operator: OR over [a, blank-field leaf,
			// b] gives a OR b, and a group with no usable child returns null and is ignored.
			if (switchValue is "AND" or "OR")
			{
				Expression<Func<T, bool>>? combined = null;
				foreach (ConditionDTO child in condition.Children ?? Array.Empty<ConditionDTO>())
				{
					Expression<Func<T, bool>>? childPredicate = BuildPredicate(child);
					if (childPredicate == null)
					{
						continue;
					}

					combined = combined == null
						? childPredicate
						: Combine(combined, childPredicate, switchValue == "AND" ? Expression.AndAlso : Expression.OrElse);
				}

				return combined;
			}

			if (switchValue == "NOT")
			{
				// NOT uses only its first child; without a usable child the whole NOT node is
				// dropped rather than negating anything.
				ConditionDTO? child = condition.Children?.FirstOrDefault();
				Expression<Func<T, bool>>? childPredicate = BuildPredicate(child);
				if (childPredicate == null)
				{
					return null;
				}

				ParameterExpression parameter = Expression.Parameter(typeof(T), "row");
				Expression body = Expression.Not(ReplaceParameter(childPredicate.Body, childPredicate.Parameters[0], parameter));
				return Expression.Lambda<Func<T, bool>>(body, parameter);
			}

			// A leaf with a null or blank field yields no predicate; otherwise the subclass
			// converts field, operator and value.
			if (string.IsNullOrWhiteSpace(condition.Field))
			{
				return null;
			}

			return BuildConditionPredicate(condition.Field, normalizedOperator, condition.Value);
		}

		/// <summary>
		/// Separately built lambdas each have their own parameter, so both bodies are rewritten
		/// onto one new parameter; joined as they are, one parameter would stay unbound.
		/// </summary>
		private static Expression<Func<T, bool>> Combine(
			Expression<Func<T, bool>> left,
			Expression<Func<T, bool>> right,
			Func<Expression, Expression, BinaryExpression> combiner)
		{
			ParameterExpression parameter = Expression.Parameter(typeof(T), "row");
			Expression rightBody = ReplaceParameter(right.Body, right.Parameters[0], parameter);
			Expression leftBody = ReplaceParameter(left.Body, left.Parameters[0], parameter);
			return Expression.Lambda<Func<T, bool>>(combiner(leftBody, rightBody), parameter);
		}

		private static Expression ReplaceParameter(Expression body, ParameterExpression source, ParameterExpression target)
		{
			return new ReplaceParameterVisitor(source, target).Visit(body)!;
		}

		/// <summary>
		/// Only the exact value "count" is filled, with the filtered count; {rows: count, amount:
		/// sum} gives {rows: filteredCount, amount: ""}, and no totals give null.
		/// </summary>
		protected static Dictionary<string, object?>? BuildTotals(Dictionary<string, string>? totalColumns, long filteredCount)
		{
			if (totalColumns == null || totalColumns.Count == 0)
			{
				return null;
			}

			Dictionary<string, object?> totals = new Dictionary<string, object?>();
			foreach (KeyValuePair<string, string> total in totalColumns)
			{
				totals[total.Key] = total.Value == "count" ? filteredCount : string.Empty;
			}
			return totals;
		}

		/// <summary>
		/// Swaps one parameter, compared by reference, for another; other parameters stay as they
		/// are.
		/// </summary>
		private sealed class ReplaceParameterVisitor : ExpressionVisitor
		{
			private readonly ParameterExpression _source;
			private readonly ParameterExpression _target;
			public ReplaceParameterVisitor(ParameterExpression source, ParameterExpression target)
			{
				_source = source;
				_target = target;
			}
			protected override Expression VisitParameter(ParameterExpression node)
			{
				return ReferenceEquals(node, _source) ? _target : base.VisitParameter(node);
			}
		}
	}
}
