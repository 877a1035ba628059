/*
 * Adapts audit log entries to the query pipeline of AuditLogQueryHandlerBase by overriding its
 * hooks: the source set, per-field filter predicates, ordering, single-column string projection
 * and row mapping. Each hook matches field names with an exact, case-sensitive string switch, and
 * a name it does not list yields null or is skipped. Filters compare Id and CorrelationId as
 * strings, dates through the date builders and Success as a bool. Rows and projected columns both
 * render Success as "1" or "0", so the two outputs agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers.AuditLogs;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;

namespace FENREVIA.Framework.Backend.RequestHandlers;

/// <summary>
/// Handles requests for querying AuditLog entries with inline advanced requests.
/// </summary>
[AuthenticationNeeded]
public class GetAuditLogsRequestHandler : AuditLogQueryHandlerBase<AuditLog>
{
    /// <summary>
    /// Queries start from the full AuditLog set of the request's database.
    /// </summary>
    protected override IQueryable<AuditLog> GetSource(RequestHandlerContext rhContext)
        => rhContext.Database.GetDbSet<AuditLog>();

    /// <summary>
    /// Returns null for unlisted fields; CorrelationId is converted only when present, so a missing
    /// value stays null instead of becoming a string, and DeletedAt uses the nullable date builder.
    /// </summary>
    protected override Expression<Func<AuditLog, bool>>? BuildConditionPredicate(string field, string operation, object? rawValue)
        => field switch
        {
            "Id" => AuditLogPredicates.BuildStringPredicate<AuditLog>(log => log.Id.ToString(), operation, rawValue),
            "CreatedAt" => AuditLogPredicates.BuildDatePredicate<AuditLog>(log => log.CreatedAt, operation, rawValue),
            "Action" => AuditLogPredicates.BuildStringPredicate<AuditLog>(log => log.Action, operation, rawValue),
            "EntityType" => AuditLogPredicates.BuildStringPredicate<AuditLog>(log => log.EntityType, operation, rawValue),
            "EntityId" => AuditLogPredicates.BuildStringPredicate<AuditLog>(log => log.EntityId, operation, rawValue),
            "RequestHandler" => AuditLogPredicates.BuildStringPredicate<AuditLog>(log => log.RequestHandler, operation, rawValue),
            "CorrelationId" => AuditLogPredicates.BuildStringPredicate<AuditLog>(log => log.CorrelationId == null ? null : log.CorrelationId.ToString(), operation, rawValue),
            "Username" => AuditLogPredicates.BuildStringPredicate<AuditLog>(log => log.Username, operation, rawValue),
            "DisplayName" => AuditLogPredicates.BuildStringPredicate<AuditLog>(log => log.DisplayName, operation, rawValue),
            "Success" => AuditLogPredicates.BuildBoolPredicate<AuditLog>(log => log.Success, operation, rawValue),
            "Message" => AuditLogPredicates.BuildStringPredicate<AuditLog>(log => log.Message, operation, rawValue),
            "MetadataJson" => AuditLogPredicates.BuildStringPredicate<AuditLog>(log => log.MetadataJson, operation, rawValue),
            "DeletedAt" => AuditLogPredicates.BuildNullableDatePredicate<AuditLog>(log => log.DeletedAt, operation, rawValue),
            _ => null
        };

    /// <summary>
    /// Builds a chain of sort keys in request order: the first recognized field starts the ordering
    /// and each later one breaks ties. For example, Action ASC then CreatedAt desc gives
    /// OrderBy(Action).ThenByDescending(CreatedAt).
    /// </summary>
    protected override IQueryable<AuditLog> ApplyOrderBy(IQueryable<AuditLog> query, FENREVIA.Framework.Backend.AdvancedRequests.OrderByDTO[]? orderBy)
    {
        // A null or empty orderBy falls back to newest first by CreatedAt.
        if (orderBy == null || orderBy.Length == 0)
        {
            return query.OrderByDescending(log => log.CreatedAt);
        }

        IOrderedQueryable<AuditLog>? ordered = null;
        foreach (var item in orderBy)
        {
            // Direction is descending only for "DESC" in any letter case; any other value,
            // including null, sorts ascending.
            var desc = string.Equals(item.Direction, "DESC", StringComparison.OrdinalIgnoreCase);
            // Unknown fields, and the unlisted Message, MetadataJson and CorrelationId, leave the
            // chain unchanged.
            ordered = item.Field switch
            {
                "Id" => AddOrder(ordered, query, log => log.Id, desc),
                "CreatedAt" => AddOrder(ordered, query, log => log.CreatedAt, desc),
                "Action" => AddOrder(ordered, query, log => log.Action, desc),
                "EntityType" => AddOrder(ordered, query, log => log.EntityType, desc),
                "EntityId" => AddOrder(ordered, query, log => log.EntityId, desc),
                "RequestHandler" => AddOrder(ordered, query, log => log.RequestHandler, desc),
                "Username" => AddOrder(ordered, query, log => log.Username, desc),
                "DisplayName" => AddOrder(ordered, query, log => log.DisplayName, desc),
                "Success" => AddOrder(ordered, query, log => log.Success, desc),
                "DeletedAt" => AddOrder(ordered, query, log => log.DeletedAt, desc),
                _ => ordered
            };
        }

        // If no field was recognized, the same CreatedAt descending default applies.
        return ordered ?? query.OrderByDescending(log => log.CreatedAt);
    }

    /// <summary>
    /// Generic over the key type so each field keeps its own type in the expression; it starts an
    /// ordering when none exists yet, otherwise appends a ThenBy step.
    /// </summary>
    private static IOrderedQueryable<AuditLog> AddOrder<TKey>(
        IOrderedQueryable<AuditLog>? ordered,
        IQueryable<AuditLog> query,
        Expression<Func<AuditLog, TKey>> key,
        bool desc)
    {
        if (ordered == null)
        {
            return desc ? query.OrderByDescending(key) : query.OrderBy(key);
        }

        return desc ? ordered.ThenByDescending(key) : ordered.ThenBy(key);
    }

    /// <summary>
    /// Projects one column to strings: Success becomes "1" or "0", nullable CorrelationId and
    /// DeletedAt stay null when absent, and MetadataJson or unknown names return null.
    /// </summary>
    protected override IQueryable<string>? SelectColumnAsString(IQueryable<AuditLog> query, string column)
        => column switch
        {
            "Id" => query.Select(log => log.Id.ToString()),
            "CreatedAt" => query.Select(log => log.CreatedAt.ToString()),
            "CorrelationId" => query.Select(log => log.CorrelationId == null ? null : log.CorrelationId.ToString()),
            "DeletedAt" => query.Select(log => log.DeletedAt == null ? null : log.DeletedAt.Value.ToString()),
            "Action" => query.Select(log => log.Action),
            "EntityType" => query.Select(log => log.EntityType),
            "EntityId" => query.Select(log => log.EntityId),
            "RequestHandler" => query.Select(log => log.RequestHandler),
            "Username" => query.Select(log => log.Username),
            "DisplayName" => query.Select(log => log.DisplayName),
            "Success" => query.Select(log => log.Success ? "1" : "0"),
            "Message" => query.Select(log => log.Message),
            _ => null
        };

    /// <summary>
    /// Flattens an entry for output: nullable text fields become empty strings, Id is a string, and
    /// CreatedAt stays a date value while DeletedAt is written in round-trip "O" format or left
    /// empty.
    /// </summary>
    protected override Dictionary<string, object?> MapRow(AuditLog log)
        => new Dictionary<string, object?>
        {
            ["Id"] = log.Id.ToString(),
            ["CreatedAt"] = log.CreatedAt,
            ["Action"] = log.Action,
            ["EntityType"] = log.EntityType,
            ["EntityId"] = log.EntityId ?? string.Empty,
            ["RequestHandler"] = log.RequestHandler ?? string.Empty,
            ["CorrelationId"] = log.CorrelationId?.ToString() ?? string.Empty,
            ["Username"] = log.Username ?? string.Empty,
            ["DisplayName"] = log.DisplayName ?? string.Empty,
            ["Success"] = log.Success ? "1" : "0",
            ["Message"] = log.Message ?? string.Empty,
            ["MetadataJson"] = log.MetadataJson ?? string.Empty,
            ["DeletedAt"] = log.DeletedAt?.ToString("O") ?? string.Empty
        };
}
