using System;
using System.Collections.Generic;

namespace FENREVIA.Framework.Backend.Services;

/// <summary>
/// Centralised configuration for the audit-log subsystem.
/// </summary>
public sealed class AuditLogOptions
{
    /// <summary>
    /// Maximum sizes and write settings for audit log rows.
    /// </summary>
    public AuditLogWriteSettings Write { get; } = new();

    /// <summary>
    /// Settings for the rotation service
    /// (<see cref="AuditLogRotationService"/>).
    /// </summary>
    public AuditLogRotationOptions Rotation { get; } = new();

    /// <summary>
    /// Settings for the archive purge pass that the rotation service
    /// runs after each pass (deletes archive rows older than
    /// <see cref="AuditLogArchiveOptions.RetentionPeriod"/>).
    /// </summary>
    public AuditLogArchiveOptions Archive { get; } = new();

    /// <summary>
    /// Settings for the <c>metadataJson</c> redaction.
    /// </summary>
    public AuditLogRedactionOptions Redaction { get; } = new();

    /// <summary>
    /// Settings for auto-ignored handler patterns.
    /// </summary>
    public AuditLogAutoIgnoreOptions AutoIgnore { get; } = new();
}

/// <summary>
/// MetadataJsonMaxBytes counts UTF-8 bytes, not characters, so multi-byte text fits fewer
/// characters than the number suggests.
/// </summary>
public sealed class AuditLogWriteSettings
{
    public bool Enabled { get; set; } = true;

    public int ActionMaxLength { get; set; } = 64;
    public int EntityTypeMaxLength { get; set; } = 64;
    public int EntityIdMaxLength { get; set; } = 64;
    public int RequestHandlerMaxLength { get; set; } = 128;
    public int UsernameMaxLength { get; set; } = 64;
    public int DisplayNameMaxLength { get; set; } = 128;

    /// <summary>
    /// Cap on the serialised <c>metadataJson</c> payload, in UTF-8 bytes.
    /// </summary>
    public int MetadataJsonMaxBytes { get; set; } = 64_000;
}

/// <summary>
/// Settings that control when and how often a pass of stale-row archival
/// runs.
/// </summary>
public sealed class AuditLogRotationOptions
{
    /// <summary>
    /// <c>false</c> skips the timer entirely.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Rows whose <c>CreatedAt</c> is older than this are eligible for
    /// archival. Default 90 days.
    /// </summary>
    public TimeSpan RetentionPeriod { get; set; } = TimeSpan.FromDays(90);

    /// <summary>
    /// Wall-clock interval between rotation passes. Default 24 hours.
    /// </summary>
    public TimeSpan Interval { get; set; } = TimeSpan.FromHours(24);

    /// <summary>
    /// Delay before the first pass after the timer is started.
    /// </summary>
    public TimeSpan InitialDelay { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Rows selected from the hot table in one batch (one transaction
    /// per batch).
    /// </summary>
    public int BatchSize { get; set; } = 1000;

    /// <summary>
    /// Per-pass ceiling on total rows archived.
    /// </summary>
    public int MaxRowsPerRun { get; set; } = 100_000;
}

/// <summary>
/// RetentionPeriod has no default, so the purge pass is skipped until it is set. With the defaults
/// one pass deletes at most 50_000 / 5000 = 10 full batches.
/// </summary>
public sealed class AuditLogArchiveOptions
{
    /// <summary>
    /// Retention window for rows already in the archive table.
    /// If set to null NOTHING will be deleted.
    /// </summary>
    public TimeSpan? RetentionPeriod { get; set; }

    /// <summary>
    /// Rows deleted in one batch. Bounded so a long purge run does not
    /// lock the archive for too long.
    /// </summary>
    public int PurgeBatchSize { get; set; } = 5000;

    /// <summary>
    /// Per-pass ceiling on total rows purged.
    /// </summary>
    public int MaxPurgeRowsPerRun { get; set; } = 50_000;
}

/// <summary>
/// Settings for the auto-ignore rule that skips low-value handlers.
/// The rule has two layers:
/// <list type="number">
///   <item>Prefix patterns — handler names that begin with one of these
///   prefixes are skipped (e.g. <c>GetAll</c>, <c>Get</c>).</item>
///   <item>Handler-name patterns — exact name matches that have no
///   prefix semantics (e.g. the telemetry handlers).</item>
/// </list>
/// </summary>
public sealed class AuditLogAutoIgnoreOptions
{
    /// <summary>
    /// Prefix patterns (compared with <see cref="string.StartsWith(string, System.StringComparison)"/>
    /// <see cref="System.StringComparison.Ordinal"/>).
    /// </summary>
    public List<string> Prefixes { get; set; } =
    [
        "GetAll",
        "Get",
        "Check",
        "GlobalSearch",
        "Print",
        "LegacyAuthenticate",
        "Logout"
    ];

    /// <summary>
    /// Exact handler names (<see cref="string.Equals(string, System.StringComparison)"/>
    /// <see cref="System.StringComparison.Ordinal"/>) that should be
    /// skipped regardless of the prefix list. Useful for handlers whose
    /// names do not follow a read-only verb convention (e.g. telemetry).
    /// </summary>
    public List<string> HandlerNames { get; set; } =
    [
        "SendTrackingEvent",
        "CollectErrorMonitoringEvent"
    ];

    /// <summary>
    /// Null or empty names never match. Exact names are checked first, then prefixes, and any hit
    /// returns true.
    /// </summary>
    internal bool Matches(string? handlerName)
    {
        if (string.IsNullOrEmpty(handlerName))
        {
            return false;
        }

        for (int i = 0; i < HandlerNames.Count; i++)
        {
            if (string.Equals(HandlerNames[i], handlerName, StringComparison.Ordinal))
            {
                return true;
            }
        }

        // A prefix matches every name that starts with it, so "Get" matches "GetUser" and
        // "Getter". An empty entry in Prefixes would match every non-empty name.
        for (int i = 0; i < Prefixes.Count; i++)
        {
            // Ordinal comparison is case-sensitive: "getUser" is not skipped by "Get".
            if (handlerName.StartsWith(Prefixes[i], StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}

/// <summary>
/// Settings for the redaction of sensitive payload fields from
/// <c>metadataJson</c>.
/// </summary>
public sealed class AuditLogRedactionOptions
{
    /// <summary>
    /// Marker rendered in place of redacted values.
    /// </summary>
    public string RedactedValue { get; set; } = "[REDACTED]";

    /// <summary>
    /// Substrings that mark a key as sensitive.
    /// </summary>
    public List<string> SensitiveSubstrings { get; set; } =
    [
        "password",
        "token",
        "secret",
        "apikey",
        "api_key",
        "accesskey",
        "access_key",
        "privatekey",
        "private_key",
        "recoverykey",
        "recovery_key"
    ];
}
