/*
 * Serves paginated, filterable and sortable queries over archived audit-log rows by supplying the
 * hooks that AuditLogQueryHandlerBase calls: the source set, a predicate per filter field, the
 * ordering, a single column projected to strings, and the mapping of each entity to an output row.
 * Field and column names are matched case-sensitively against fixed switch arms. A name that no
 * arm knows yields null or, for ordering, is skipped.
 */
using System.Linq.Expressions;
using FENREVIA.Framework.Backend.AdvancedRequests;
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers.AuditLogs;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;

namespace FENREVIA.Framework.Backend.RequestHandlers;

/// <summary>
/// Advanced query against audit_logs_archive (paginated, filterable, sortable).
/// </summary>
[AuthenticationNeeded]
public class GetArchivedAuditLogsRequestHandler :
    AuditLogQueryHandlerBase<AuditLogArchive>
{
    /// <summary>
    /// Returns the whole archive DbSet; no filtering or ordering is applied here.
    /// </summary>
    protected override IQueryable<AuditLogArchive> GetSource(RequestHandlerContext rhContext)
        => rhContext.Database.GetDbSet<AuditLogArchive>();

    /// <summary>
    /// Picks the typed predicate builder for one filter field and passes the operation and raw
    /// value through unchanged. Id and CorrelationId are turned into strings first, so they are
    /// matched with string operations, and a null CorrelationId stays null. DeletedAt needs the
    /// nullable date builder because the column may be empty. Any other field name, including one
    /// that differs only in case, returns null.
    /// </summary>
    protected override Expression<Func<AuditLogArchive, bool>>? BuildConditionPredicate(
        string field, string? operation, object? rawValue) =>
        field switch
        {
            "Id"             => AuditLogPredicates.BuildStringPredicate<AuditLogArchive>(log => log.Id.ToString(), operation, rawValue),
            "CreatedAt"      => AuditLogPredicates.BuildDatePredicate<AuditLogArchive>(log => log.CreatedAt, operation, rawValue),
            "ArchivedAt"     => AuditLogPredicates.BuildDatePredicate<AuditLogArchive>(log => log.ArchivedAt, operation, rawValue),
            "Action"         => AuditLogPredicates.BuildStringPredicate<AuditLogArchive>(log => log.Action, operation, rawValue),
            "EntityType"     => AuditLogPredicates.BuildStringPredicate<AuditLogArchive>(log => log.EntityType, operation, rawValue),
            "EntityId"       => AuditLogPredicates.BuildStringPredicate<AuditLogArchive>(log => log.EntityId, operation, rawValue),
            "RequestHandler" => AuditLogPredicates.BuildStringPredicate<AuditLogArchive>(log => log.RequestHandler, operation, rawValue),
            "CorrelationId"  => AuditLogPredicates.BuildStringPredicate<AuditLogArchive>(log => log.CorrelationId == null ? null : log.CorrelationId.ToString(), operation, rawValue),
            "Username"       => AuditLogPredicates.BuildStringPredicate<AuditLogArchive>(log => log.Username, operation, rawValue),
            "DisplayName"    => AuditLogPredicates.BuildStringPredicate<AuditLogArchive>(log => log.DisplayName, operation, rawValue),
            "Success"        => AuditLogPredicates.BuildBoolPredicate<AuditLogArchive>(log => log.Success, operation, rawValue),
            "Message"        => AuditLogPredicates.BuildStringPredicate<AuditLogArchive>(log => log.Message, operation, rawValue),
            "MetadataJson"   => AuditLogPredicates.BuildStringPredicate<AuditLogArchive>(log => log.MetadataJson, operation, rawValue),
            "DeletedAt"      => AuditLogPredicates.BuildNullableDatePredicate<AuditLogArchive>(log => log.DeletedAt, operation, rawValue),
            _                => null
        };

    protected override IQueryable<AuditLogArchive> ApplyOrderBy(
        IQueryable<AuditLogArchive> query, OrderByDTO[]? orderBy)
    {
        // With no ordering requested, the newest CreatedAt comes first.
        if (orderBy == null || orderBy.Length == 0)
            return query.OrderByDescending(log => log.CreatedAt);

        // Stays null until the first recognised field, which becomes the primary sort; every later
        // field becomes a tie-breaker.
        IOrderedQueryable<AuditLogArchive>? ordered = null;
        foreach (var o in orderBy)
        {
            // Only DESC, in any letter case, sorts descending; null, empty or any other text sorts
            // ascending.
            bool desc = string.Equals(o.Direction, "DESC", StringComparison.OrdinalIgnoreCase);
            // An unknown field leaves the ordering as it was, so Foo, then Action DESC, then
            // CreatedAt gives OrderByDescending(Action).ThenBy(CreatedAt).
            ordered = o.Field switch
            {
                "Id"             => AddOrder<Guid>(ordered, query, log => log.Id, desc),
                "CreatedAt"      => AddOrder<DateTime>(ordered, query, log => log.CreatedAt, desc),
                "ArchivedAt"     => AddOrder<DateTime>(ordered, query, log => log.ArchivedAt, desc),
                "Action"         => AddOrder<string>(ordered, query, log => log.Action, desc),
                "EntityType"     => AddOrder<string>(ordered, query, log => log.EntityType, desc),
                "EntityId"       => AddOrder<string?>(ordered, query, log => log.EntityId, desc),
                "RequestHandler" => AddOrder<string?>(ordered, query, log => log.RequestHandler, desc),
                "Username"       => AddOrder<string?>(ordered, query, log => log.Username, desc),
                "DisplayName"    => AddOrder<string?>(ordered, query, log => log.DisplayName, desc),
                "Success"        => AddOrder<bool>(ordered, query, log => log.Success, desc),
                "DeletedAt"      => AddOrder<DateTime?>(ordered, query, log => log.DeletedAt, desc),
                _                => ordered,
            };
        }
        // The ordering is still null here when every requested field was unknown, so the default
        // sort applies.
        return ordered ?? query.OrderByDescending(log => log.CreatedAt);
    }

    /// <summary>
    /// Starts from the plain query for the first key and chains ThenBy or ThenByDescending for
    /// later keys, since calling OrderBy again would replace the earlier keys instead of adding to
    /// them.
    /// </summary>
    private static IOrderedQueryable<AuditLogArchive> AddOrder<TKey>(
        IOrderedQueryable<AuditLogArchive>? ordered,
        IQueryable<AuditLogArchive> query,
        Expression<Func<AuditLogArchive, TKey>> key,
        bool desc)
    {
        if (ordered == null)
            return desc ? query.OrderByDescending(key) : query.OrderBy(key);
        return desc ? ordered.ThenByDescending(key) : ordered.ThenBy(key);
    }

    /// <summary>
    /// Projects one column to strings inside the query and returns null for any other column name.
    /// Nullable values stay null, and Success becomes 1 or 0, as in MapRow.
    /// </summary>
    protected override IQueryable<string>? SelectColumnAsString(
        IQueryable<AuditLogArchive> query, string column) =>
        column switch
        {
            "Id"             => query.Select(log => log.Id.ToString()),
            "CreatedAt"      => query.Select(log => log.CreatedAt.ToString()),
            "ArchivedAt"     => query.Select(log => log.ArchivedAt.ToString()),
            "CorrelationId"  => query.Select(log => log.CorrelationId == null ? null : log.CorrelationId.ToString()),
            "DeletedAt"      => query.Select(log => log.DeletedAt.HasValue ? log.DeletedAt.Value.ToString() : null),
            "Action"         => query.Select(log => log.Action),
            "EntityType"     => query.Select(log => log.EntityType),
            "EntityId"       => query.Select(log => log.EntityId),
            "RequestHandler" => query.Select(log => log.RequestHandler),
            "Username"       => query.Select(log => log.Username),
            "DisplayName"    => query.Select(log => log.DisplayName),
            "Success"        => query.Select(log => log.Success ? "1" : "0"),
            "Message"        => query.Select(log => log.Message),
            _                => null
        };

    /// <summary>
    /// Builds the output row in memory. Absent nullable text, CorrelationId and DeletedAt become
    /// empty strings, and a present DeletedAt is written in round-trip O format. CreatedAt and
    /// ArchivedAt stay DateTime values, and Success is a 1 or 0 string.
    /// </summary>
    protected override Dictionary<string, object?> MapRow(AuditLogArchive log) =>
        new()
        {
            ["Id"]             = log.Id.ToString(),
            ["CreatedAt"]      = log.CreatedAt,
            ["ArchivedAt"]     = log.ArchivedAt,
            ["Action"]         = log.Action,
            ["EntityType"]     = log.EntityType,
            ["EntityId"]       = log.EntityId ?? string.Empty,
            ["RequestHandler"] = log.RequestHandler ?? string.Empty,
            ["CorrelationId"]  = (log.CorrelationId.HasValue ? log.CorrelationId.Value.ToString() : null) ?? string.Empty,
            ["Username"]       = log.Username ?? string.Empty,
            ["DisplayName"]    = log.DisplayName ?? string.Empty,
            ["Success"]        = log.Success ? "1" : "0",
            ["Message"]        = log.Message ?? string.Empty,
            ["MetadataJson"]   = log.MetadataJson ?? string.Empty,
            ["DeletedAt"]      = (log.DeletedAt.HasValue ? log.DeletedAt.Value.ToString("O") : null) ?? string.Empty,
        };
}
