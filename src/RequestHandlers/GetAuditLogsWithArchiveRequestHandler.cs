using FENREVIA.Framework.Backend.RequestHandlers.Attributes;

namespace FENREVIA.Framework.Backend.RequestHandlers;

/// <summary>
/// Raw-SQL query that UNIONs audit_logs and audit_logs_archive into a single result-set
/// consumable by the existing advanced-request machinery. Rows that originate from the
/// archive set IsArchived = '1' for the UI marker; rows from the live table carry a NULL
/// ArchivedAt. Success ships as a '1'/'0' string flag.
/// </summary>
[AuthenticationNeeded]
public class GetAuditLogsWithArchiveRequestHandler : SqlRequestHandler
{
    /// <summary>
    /// UNION ALL matches columns by position, so both SELECTs must keep the same column list and
    /// order. The live branch casts NULL to DATETIME(6) so that ArchivedAt keeps a datetime type.
    /// Rows are not deduplicated across the two tables.
    /// </summary>
    protected override string GetSql(SqlRequestDTO request) => @"
                SELECT `Id`,`CreatedAt`,`Action`,`EntityType`,`EntityId`,`RequestHandler`,`CorrelationId`,`IdUser`,`IdUserSession`,`Username`,`DisplayName`,IF(`Success`,'1','0') AS `Success`,`Message`,`MetadataJson`,`DeletedAt`,
                    CAST(NULL AS DATETIME(6)) AS `ArchivedAt`,
                    '0' AS `IsArchived`
                FROM `audit_logs`
                UNION ALL
                SELECT `Id`,`CreatedAt`,`Action`,`EntityType`,`EntityId`,`RequestHandler`,`CorrelationId`,`IdUser`,`IdUserSession`,`Username`,`DisplayName`,IF(`Success`,'1','0') AS `Success`,`Message`,`MetadataJson`,`DeletedAt`,
                    `ArchivedAt`,
                    '1' AS `IsArchived`
                FROM `audit_logs_archive`";
}
