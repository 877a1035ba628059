/*
 * Builds LINQ expression-tree filters over string, bool, DateTime and nullable DateTime properties
 * from an operation name and a loosely typed value, which may be a JsonElement, a plain object or
 * a collection. Each Build method reuses the selector's parameter and body, reads the value
 * through the shared Extract/Parse helpers, and wraps the comparison in a new lambda over that
 * same parameter. For bool and date filters, an unknown operation or a value that won't parse
 * yields null. String filters return null only for an unknown operation or an empty inArray list.
 * Callers must treat null as "apply no filter".
 */
using System.Linq.Expressions;
using System.Text.Json;

namespace FENREVIA.Framework.Backend.RequestHandlers.AuditLogs;

public static class AuditLogPredicates
{
    /// <summary>
    /// Returns a filter for a string property, or null when the operation isn't one of the cases
    /// handled by the switch.
    /// </summary>
    public static Expression<Func<T, bool>>? BuildStringPredicate<T>(
        Expression<Func<T, string?>> selector,
        string operation,
        object? rawValue)
    {
        var parameter = selector.Parameters[0];
        var propertyExpr = selector.Body;

        // A null or unreadable value becomes the empty string, so "contains" with no value matches
        // every non-null property, and "equals" with no value matches only empty strings.
        var operand = Expression.Constant(ExtractString(rawValue) ?? string.Empty);
        var nullConstant = Expression.Constant(null, typeof(string));
        // Method calls are joined behind this check with AndAlso, so Contains, StartsWith and
        // EndsWith are never invoked on a null property when the lambda runs in memory.
        var notNullExpr = Expression.NotEqual(propertyExpr, nullConstant);

        Expression? body = null;

        switch (operation)
        {
            case "inArray":
                {
                    var values = ParseStringArray(rawValue);
                    if (values == null || values.Count == 0)
                    {
                        return null;
                    }

                    // Null and empty entries are split off into their own clause, and the rest are
                    // deduplicated into a constant list. For example, ["a", "", "a"] gives (p !=
                    // null && ["a"].Contains(p)) || p == null || p == "".
                    var hasNullOrEmpty = values.Any(string.IsNullOrEmpty);
                    var normalized = values
                        .Where(v => !string.IsNullOrEmpty(v))
                        .Select(v => v!)
                        .Distinct()
                        .ToList();

                    Expression? clause = null;
                    if (normalized.Count > 0)
                    {
                        var containsMethodForList = typeof(List<string>).GetMethod("Contains", new[] { typeof(string) });
                        clause = Expression.AndAlso(
                            notNullExpr,
                            Expression.Call(Expression.Constant(normalized), containsMethodForList!, propertyExpr));
                    }

                    Expression? nullClause = null;
                    if (hasNullOrEmpty)
                    {
                        nullClause = Expression.OrElse(
                            Expression.Equal(propertyExpr, nullConstant),
                            Expression.Equal(propertyExpr, Expression.Constant(string.Empty)));
                    }

                    // With only null or empty entries, the body is just the null clause. With both
                    // kinds, the two clauses are joined by OrElse.
                    body = clause != null
                        ? (nullClause != null ? Expression.OrElse(clause, nullClause) : clause)
                        : nullClause;
                    break;
                }
            case "equals":
                body = Expression.Equal(propertyExpr, operand);
                break;
            case "notEquals":
                body = Expression.NotEqual(propertyExpr, operand);
                break;
            case "contains":
            case "like":
                body = Expression.AndAlso(
                    notNullExpr,
                    Expression.Call(propertyExpr, nameof(string.Contains), Type.EmptyTypes, operand));
                break;
            case "notLike":
            case "notContains":
                // Null properties count as not containing the value, so they are included rather
                // than dropped.
                body = Expression.OrElse(
                    Expression.Equal(propertyExpr, nullConstant),
                    Expression.Not(Expression.Call(propertyExpr, nameof(string.Contains), Type.EmptyTypes, operand)));
                break;
            case "startsWith":
                body = Expression.AndAlso(
                    notNullExpr,
                    Expression.Call(propertyExpr, nameof(string.StartsWith), Type.EmptyTypes, operand));
                break;
            case "endsWith":
                body = Expression.AndAlso(
                    notNullExpr,
                    Expression.Call(propertyExpr, nameof(string.EndsWith), Type.EmptyTypes, operand));
                break;
            case "isNull":
                body = Expression.Equal(propertyExpr, nullConstant);
                break;
            case "isNotNull":
                body = notNullExpr;
                break;
        }

        return body != null ? Expression.Lambda<Func<T, bool>>(body, parameter) : null;
    }

    /// <summary>
    /// Returns a filter for a bool property. A value that can't be read, or an unknown operation,
    /// returns null.
    /// </summary>
    public static Expression<Func<T, bool>>? BuildBoolPredicate<T>(
        Expression<Func<T, bool>> selector,
        string operation,
        object? rawValue)
    {
        var parameter = selector.Parameters[0];

        if (operation == "inArray")
        {
            var values = ParseStringArray(rawValue);
            if (values == null || values.Count == 0)
            {
                return null;
            }

            // Entries are matched case-insensitively against "1"/"true" and "0"/"false". Any other
            // entry is dropped.
            var normalized = values
                .Select(item => item?.ToLowerInvariant() switch
                {
                    "1" or "true" => (bool?)true,
                    "0" or "false" => (bool?)false,
                    _ => null
                })
                .Where(item => item.HasValue)
                .Select(item => item!.Value)
                .Distinct()
                .ToList();

            // Exactly one distinct value is required. ["true", "1"] becomes [true] and gives p ==
            // true, while ["true", "0"] or a list with no readable entries returns null.
            if (normalized.Count != 1)
            {
                return null;
            }

            var constant = Expression.Constant(normalized[0]);
            return Expression.Lambda<Func<T, bool>>(Expression.Equal(selector.Body, constant), parameter);
        }

        // Any operation other than inArray needs a single parsable value. Even after a successful
        // parse, operations other than equals and notEquals still return null.
        var parsed = ParseBool(rawValue);
        if (!parsed.HasValue)
        {
            return null;
        }

        var constantForBool = Expression.Constant(parsed.Value);
        Expression? body = operation switch
        {
            "equals" => Expression.Equal(selector.Body, constantForBool),
            "notEquals" => Expression.NotEqual(selector.Body, constantForBool),
            _ => null
        };

        return body != null ? Expression.Lambda<Func<T, bool>>(body, parameter) : null;
    }

    /// <summary>
    /// Returns a filter for a DateTime property. Both range bounds are inclusive, and either bound
    /// may be missing.
    /// </summary>
    public static Expression<Func<T, bool>>? BuildDatePredicate<T>(
        Expression<Func<T, DateTime>> selector,
        string operation,
        object? rawValue)
    {
        var parameter = selector.Parameters[0];
        var property = selector.Body;

        switch (operation)
        {
            case "inRange":
                {
                    var range = ParseDateRange(rawValue);
                    if (range == null)
                    {
                        return null;
                    }

                    (DateTime? start, DateTime? end) = range.Value;
                    Expression? rangeExpr = null;

                    // A range such as [null, X] skips the lower bound and yields only p <= X.
                    if (start.HasValue)
                    {
                        rangeExpr = Expression.GreaterThanOrEqual(property, Expression.Constant(start.Value));
                    }

                    if (end.HasValue)
                    {
                        var endExpr = Expression.LessThanOrEqual(property, Expression.Constant(end.Value));
                        rangeExpr = rangeExpr != null ? Expression.AndAlso(rangeExpr, endExpr) : endExpr;
                    }

                    return rangeExpr != null
                        ? Expression.Lambda<Func<T, bool>>(rangeExpr, parameter)
                        : null;
                }
            case "inArray":
                {
                    var values = ParseDateArray(rawValue);
                    if (values == null || values.Count == 0)
                    {
                        return null;
                    }

                    // List.Contains uses DateTime equality, so a row matches only if its timestamp
                    // is identical to one in the list, including the time of day.
                    var containsMethod = typeof(List<DateTime>).GetMethod("Contains", new[] { typeof(DateTime) });
                    var call = Expression.Call(Expression.Constant(values), containsMethod!, property);
                    return Expression.Lambda<Func<T, bool>>(call, parameter);
                }
        }

        // Every operation other than inRange and inArray uses one parsed value. An unknown
        // operation still returns null after the value parses.
        var parsed = ParseDateTime(rawValue);
        if (!parsed.HasValue)
        {
            return null;
        }

        var constant = Expression.Constant(parsed.Value);

        // Several spellings map to each comparison, so "after", "greaterThan" and "isGreaterThan"
        // all build p > value.
        Expression? body = operation switch
        {
            "equals" => Expression.Equal(property, constant),
            "notEquals" => Expression.NotEqual(property, constant),
            "after" or "greaterThan" or "isGreaterThan" => Expression.GreaterThan(property, constant),
            "greaterThanOrEqual" or "greaterThanOrEquals" or "isGreaterThanOrEqual" or "isGreaterThanOrEquals" => Expression.GreaterThanOrEqual(property, constant),
            "before" or "lessThan" or "isLessThan" => Expression.LessThan(property, constant),
            "lessThanOrEqual" or "lessThanOrEquals" or "isLessThanOrEqual" or "isLessThanOrEquals" => Expression.LessThanOrEqual(property, constant),
            _ => null
        };

        return body != null ? Expression.Lambda<Func<T, bool>>(body, parameter) : null;
    }

    /// <summary>
    /// Returns a filter for a nullable DateTime property. isNull and isNotNull are checked first,
    /// so they ignore rawValue entirely.
    /// </summary>
    public static Expression<Func<T, bool>>? BuildNullableDatePredicate<T>(
        Expression<Func<T, DateTime?>> selector,
        string operation,
        object? rawValue)
    {
        var parameter = selector.Parameters[0];

        if (operation == "isNull")
        {
            return Expression.Lambda<Func<T, bool>>(Expression.Equal(selector.Body, Expression.Constant(null, typeof(DateTime?))), parameter);
        }

        if (operation == "isNotNull")
        {
            return Expression.Lambda<Func<T, bool>>(Expression.NotEqual(selector.Body, Expression.Constant(null, typeof(DateTime?))), parameter);
        }

        // Every comparison below reads .Value and is guarded by AndAlso with HasValue, so rows
        // with no date never match, not even for notEquals.
        var hasValue = Expression.Property(selector.Body, nameof(Nullable<DateTime>.HasValue));
        var value = Expression.Property(selector.Body, nameof(Nullable<DateTime>.Value));

        if (operation == "inRange")
        {
            var range = ParseDateRange(rawValue);
            if (range == null)
            {
                return null;
            }

            (DateTime? start, DateTime? end) = range.Value;
            Expression? rangeExpr = null;

            if (start.HasValue)
            {
                rangeExpr = Expression.GreaterThanOrEqual(value, Expression.Constant(start.Value));
            }

            if (end.HasValue)
            {
                var endExpr = Expression.LessThanOrEqual(value, Expression.Constant(end.Value));
                rangeExpr = rangeExpr != null ? Expression.AndAlso(rangeExpr, endExpr) : endExpr;
            }

            // The HasValue test comes first so that .Value is not read on an empty nullable.
            return rangeExpr != null
                ? Expression.Lambda<Func<T, bool>>(Expression.AndAlso(hasValue, rangeExpr), parameter)
                : null;
        }

        if (operation == "inArray")
        {
            var values = ParseDateArray(rawValue);
            if (values == null || values.Count == 0)
            {
                return null;
            }

            var containsMethod = typeof(List<DateTime>).GetMethod("Contains", new[] { typeof(DateTime) });
            var call = Expression.Call(Expression.Constant(values), containsMethod!, value);
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(hasValue, call), parameter);
        }

        var parsed = ParseDateTime(rawValue);
        if (!parsed.HasValue)
        {
            return null;
        }

        var constant = Expression.Constant(parsed.Value);
        Expression? body = operation switch
        {
            "equals" => Expression.Equal(value, constant),
            "notEquals" => Expression.NotEqual(value, constant),
            "after" or "greaterThan" or "isGreaterThan" => Expression.GreaterThan(value, constant),
            "greaterThanOrEqual" or "greaterThanOrEquals" or "isGreaterThanOrEqual" or "isGreaterThanOrEquals" => Expression.GreaterThanOrEqual(value, constant),
            "before" or "lessThan" or "isLessThan" => Expression.LessThan(value, constant),
            "lessThanOrEqual" or "lessThanOrEquals" or "isLessThanOrEqual" or "isLessThanOrEquals" => Expression.LessThanOrEqual(value, constant),
            _ => null
        };

        return body != null
            ? Expression.Lambda<Func<T, bool>>(Expression.AndAlso(hasValue, body), parameter)
            : null;
    }

    /// <summary>
    /// JSON strings come back unquoted and JSON null or undefined gives null. Other JSON kinds,
    /// such as numbers and booleans, return their raw text, and non-JSON objects fall back to
    /// ToString.
    /// </summary>
    public static string? ExtractString(object? value)
    {
        if (value == null)
        {
            return null;
        }

        if (value is JsonElement element)
        {
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Null or JsonValueKind.Undefined => null,
                _ => element.ToString()
            };
        }

        return value.ToString();
    }

    public static bool? ParseBool(object? value)
    {
        var text = ExtractString(value);
        if (text == null)
        {
            return null;
        }

        return text.ToLowerInvariant() switch
        {
            "1" or "true" => true,
            "0" or "false" => false,
            _ => null
        };
    }

    /// <summary>
    /// JSON numbers are read as Unix epoch milliseconds, trying a whole number first and then a
    /// fractional one. For example, 86400000 gives midnight UTC on 1970-01-02. A number outside
    /// DateTime's range makes AddMilliseconds throw rather than return null, and boxed numbers that
    /// are not JSON go through the text parse below, not the epoch path.
    /// </summary>
    public static DateTime? ParseDateTime(object? value)
    {
        if (value is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Number)
            {
                if (element.TryGetInt64(out var epoch))
                {
                    return DateTime.UnixEpoch.AddMilliseconds(epoch);
                }

                if (element.TryGetDouble(out var epochDouble))
                {
                    return DateTime.UnixEpoch.AddMilliseconds(epochDouble);
                }
            }
        }

        var text = ExtractString(value);
        if (text == null)
        {
            return null;
        }

        // A text with an offset is turned into UTC, as epoch numbers are
        return DateTime.TryParse(text, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// A JSON value that isn't an array, or any plain string, returns null. Strings are excluded so
    /// that "abc" isn't enumerated as characters. Null entries stay null, and BuildStringPredicate
    /// turns them into its null-or-empty clause.
    /// </summary>
    public static List<string>? ParseStringArray(object? value)
    {
        if (value == null)
        {
            return null;
        }

        if (value is JsonElement element)
        {
            if (element.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            return element.EnumerateArray().Select(item =>
                item.ValueKind switch
                {
                    JsonValueKind.String => item.GetString(),
                    JsonValueKind.Null or JsonValueKind.Undefined => null,
                    _ => item.ToString()
                }).ToList();
        }

        if (value is System.Collections.IEnumerable enumerable && value is not string)
        {
            return enumerable.Cast<object?>().Select(item => item?.ToString()).ToList();
        }

        return null;
    }

    /// <summary>
    /// Each item goes through ParseDateTime, and unreadable items are dropped and duplicates
    /// removed. An array with no readable dates gives an empty list, which the callers treat as no
    /// filter.
    /// </summary>
    public static List<DateTime>? ParseDateArray(object? value)
    {
        if (value == null)
        {
            return null;
        }

        IEnumerable<object?>? enumerable = null;
        if (value is JsonElement element && element.ValueKind == JsonValueKind.Array)
        {
            // JSON items are boxed as JsonElement, so ParseDateTime still applies the epoch-number
            // handling to each one.
            enumerable = element.EnumerateArray().Cast<object?>();
        }
        else if (value is System.Collections.IEnumerable generic && value is not string)
        {
            enumerable = generic.Cast<object?>();
        }

        if (enumerable == null)
        {
            return null;
        }

        return enumerable
            .Select(item => ParseDateTime(item))
            .Where(item => item.HasValue)
            .Select(item => item!.Value)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Only the first two entries are used, and any further entries are ignored. An entry that
    /// can't be parsed stays null in its position, so ["bad", X] gives an open start and an end of
    /// X.
    /// </summary>
    public static (DateTime? Start, DateTime? End)? ParseDateRange(object? value)
    {
        if (value == null)
        {
            return null;
        }

        DateTime?[]? values = null;

        if (value is JsonElement element && element.ValueKind == JsonValueKind.Array)
        {
            values = element.EnumerateArray().Select(item => ParseDateTime(item)).ToArray();
        }
        else if (value is System.Collections.IEnumerable generic && value is not string)
        {
            values = generic.Cast<object?>().Select(item => ParseDateTime(item)).ToArray();
        }

        if (values == null || values.Length == 0)
        {
            return null;
        }

        DateTime? start = values.Length > 0 ? values[0] : null;
        DateTime? end = values.Length > 1 ? values[1] : null;

        // A range with neither bound readable is reported as null, not as an empty tuple.
        if (start == null && end == null)
        {
            return null;
        }

        return (start, end);
    }
}
