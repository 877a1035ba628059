using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FENREVIA.Framework.Backend.Models;
using Microsoft.EntityFrameworkCore;

namespace FENREVIA.Framework.Backend.Services;

/// <summary>
/// Exposed snapshot of the rotation service's runtime status.
/// </summary>
public sealed class AuditLogRotationStatus
{
    public DateTime? LastRunStartedAt { get; init; }
    public DateTime? LastRunCompletedAt { get; init; }
    public TimeSpan? LastRunDuration { get; init; }
    public int LastArchivedCount { get; init; }
    public int LastPurgedCount { get; init; }
    public long TotalArchivedCount { get; init; }
    public long TotalPurgedCount { get; init; }
    public string? LastError { get; init; }
    public DateTime? LastErrorAt { get; init; }
    public bool IsRunning { get; init; }
}

/// <summary>
/// Background service that:
/// <list type="number">
///   <item>Periodically copies audit log rows older than
///   <see cref="AuditLogRotationOptions.RetentionPeriod"/> into
///   the archive table and removes them from the hot table.</item>
///   <item>After each pass purges archive rows older than
///   <see cref="AuditLogArchiveOptions.RetentionPeriod"/> (when set).</item>
/// </list>
/// The service runs its first pass after
/// <see cref="AuditLogRotationOptions.InitialDelay"/>, then on each tick of
/// <see cref="AuditLogRotationOptions.Interval"/>. If a previous pass is
/// still running when a tick fires, the new tick is skipped (logged).
/// </summary>
public sealed class AuditLogRotationService : IDisposable
{
    /// <summary>
    /// Called once per batch, so each batch works on its own context, which is disposed at the end
    /// of that loop iteration.
    /// </summary>
    private readonly Func<BaseDatabase> _databaseFactory;
    private readonly AuditLogOptions _options;

    private Timer? _timer;
    /// <summary>
    /// Read and written only through Interlocked and Volatile. This one flag is shared by timer
    /// ticks and RunNowAsync, so at most one pass runs at a time.
    /// </summary>
    private int _running; // 0 = idle, 1 = running
    private bool _disposed;

    // --- observable status ---
    private DateTime? _lastRunStartedAt;
    /// <summary>
    /// Written by the running pass without a lock. Status copies these fields one by one into a new
    /// object on every read.
    /// </summary>
    private DateTime? _lastRunCompletedAt;
    private TimeSpan? _lastRunDuration;
    private int _lastArchivedCount;
    private int _lastPurgedCount;
    private long _totalArchivedCount;
    private long _totalPurgedCount;
    private string? _lastError;
    private DateTime? _lastErrorAt;

    /// <summary>
    /// Takes its settings from AuditLogService.Options at construction.
    /// </summary>
    public AuditLogRotationService(Func<BaseDatabase> databaseFactory)
        : this(databaseFactory, AuditLogService.Options)
    {
    }

    public AuditLogRotationService(Func<BaseDatabase> databaseFactory, AuditLogOptions options)
    {
        _databaseFactory = databaseFactory ?? throw new ArgumentNullException(nameof(databaseFactory));
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public AuditLogRotationStatus Status => new()
    {
        LastRunStartedAt = _lastRunStartedAt,
        LastRunCompletedAt = _lastRunCompletedAt,
        LastRunDuration = _lastRunDuration,
        LastArchivedCount = _lastArchivedCount,
        LastPurgedCount = _lastPurgedCount,
        TotalArchivedCount = _totalArchivedCount,
        TotalPurgedCount = _totalPurgedCount,
        LastError = _lastError,
        LastErrorAt = _lastErrorAt,
        IsRunning = Volatile.Read(ref _running) == 1
    };

    /// <summary>
    /// Settings are read here only once. Calling Start again after the timer exists only logs, and
    /// the first InitialDelay and Interval stay in effect.
    /// </summary>
    public void Start()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(AuditLogRotationService));
        }
        if (!_options.Rotation.Enabled)
        {
            Console.WriteLine("[AUDIT-ROTATION] Disabled by config; timer not started.");
            return;
        }

        Console.WriteLine(
            $"[AUDIT-ROTATION] Timer scheduled " +
            $"(retention={_options.Rotation.RetentionPeriod}, " +
            $"interval={_options.Rotation.Interval}, " +
            $"initialDelay={_options.Rotation.InitialDelay}, " +
            $"batchSize={_options.Rotation.BatchSize}, " +
            $"archiveRetention={_options.Archive.RetentionPeriod?.ToString() ?? "∞"}).");

        if (_timer == null)
        {
            // The task is discarded because TickAsync catches its own exceptions. If a pass
            // outlasts Interval, the next callback still fires, and the _running flag makes it
            // skip.
            _timer = new Timer(
                _ => _ = TickAsync(),
                null,
                _options.Rotation.InitialDelay,
                _options.Rotation.Interval);
        }
    }

    /// <summary>
    /// Triggers an immediate rotation pass independently of the timer.
    /// Safe to call concurrently with the timer thanks to the
    /// <see cref="_running"/> interlock; if that interlock is held
    /// the call returns immediately and returns 0.
    /// </summary>
    public async Task<int> RunNowAsync(CancellationToken cancellationToken = default)
    {
        // Returns 0 when a pass is already running. A pass that failed, was cancelled or archived
        // nothing also returns 0, so the value alone does not tell these cases apart.
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            return 0;
        }

        try
        {
            return await RunCycleAsync(cancellationToken);
        }
        finally
        {
            // Released in finally so an exception never leaves the flag set and blocks all later
            // passes.
            Interlocked.Exchange(ref _running, 0);
        }
    }

    private async Task TickAsync()
    {
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            Console.WriteLine("[AUDIT-ROTATION] Tick skipped (previous still running).");
            return;
        }

        try
        {
            await RunCycleAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AUDIT-ROTATION] Tick crashed: {ex}");
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }

    /// <summary>
    /// One full rotation pass: archive stale rows, then purge after-archive
    /// rows past the archive retention window. Returns the number of rows
    /// archived plus the number of rows purged in this pass.
    /// </summary>
    private async Task<int> RunCycleAsync(CancellationToken cancellationToken)
    {
        // Cancellation and database errors are caught below and recorded in LastError, not thrown
        // to the caller.
        var startedAt = DateTime.UtcNow;
        _lastRunStartedAt = startedAt;
        Console.WriteLine($"[AUDIT-ROTATION] Tick start (utc={startedAt:O}).");

        int archived = 0;
        int purged = 0;
        try
        {
            archived = await ArchiveAsync(cancellationToken);

            // Purge runs only after archiving finished without throwing. A failed archive step
            // skips the purge for this pass.
            if (_options.Archive.RetentionPeriod is { } archiveRetention)
            {
                purged = await PurgeArchiveAsync(archiveRetention, cancellationToken);
            }

            // Counts change only on success. On failure they keep their previous values, even if
            // some batches already committed.
            _lastArchivedCount = archived;
            _lastPurgedCount = purged;
            _totalArchivedCount += archived;
            _totalPurgedCount += purged;
            _lastError = null;
            _lastErrorAt = null;

            var elapsed = DateTime.UtcNow - startedAt;
            Console.WriteLine(
                $"[AUDIT-ROTATION] Tick done: archived={archived}, purged={purged}, " +
                $"elapsed={elapsed.TotalMilliseconds:0}ms.");
            // For example, 1200 archived plus 300 purged returns 1500.
            return archived + purged;
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            _lastErrorAt = DateTime.UtcNow;
            Console.WriteLine($"[AUDIT-ROTATION] Failed: {ex.Message}");
            return 0;
        }
        finally
        {
            // Set on success and on failure alike, so LastRunCompletedAt always moves forward
            // after a pass.
            _lastRunCompletedAt = DateTime.UtcNow;
            _lastRunDuration = _lastRunCompletedAt - startedAt;
        }
    }

    /// <summary>
    /// One pass: select rows past the hot retention, copy them into the
    /// archive table (skipping Ids that are already archived), and delete
    /// them from the hot table. Returns the number of rows archived.
    /// </summary>
    private async Task<int> ArchiveAsync(CancellationToken cancellationToken)
    {
        var rotation = _options.Rotation;
        // Computed once per pass. Rows that age past the cutoff while the pass runs wait for the
        // next pass.
        var cutoff = DateTime.UtcNow - rotation.RetentionPeriod;

        int totalArchived = 0;

        // Checked before each batch, so a pass can overshoot the ceiling by up to one batch. With
        // MaxRowsPerRun 100_000 and BatchSize 3000, the last batch starts at 99_000 and ends at
        // 102_000.
        while (totalArchived < rotation.MaxRowsPerRun)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // One batch ≈ 1 transaction. The loop runs until a batch comes
            // back empty or short, or the per-pass ceiling is reached.
            using var db = _databaseFactory();
            var hotSet = db.GetDbSet<AuditLog>();
            var archiveSet = db.GetDbSet<AuditLogArchive>();
            // A missing set ends the pass quietly with the count so far.
            if (hotSet is null || archiveSet is null)
            {
                return totalArchived;
            }

            // Oldest rows come first, so a pass stopped by the ceiling always leaves the newest
            // stale rows for later.
            var batch = await hotSet.AsNoTracking()
                .Where(log => log.CreatedAt < cutoff)
                .OrderBy(log => log.CreatedAt)
                .Take(rotation.BatchSize)
                .ToListAsync(cancellationToken);

            if (batch.Count == 0)
            {
                return totalArchived;
            }

            var now = DateTime.UtcNow;
            var ids = batch.Select(b => b.Id).ToList();

            // A previous run may have already inserted some rows into
            // the archive table and then crashed before deleting them
            // from the hot table. Skipping already-present Ids avoids
            // inserting them twice; every Id in the batch is still
            // deleted from the hot table.
            var alreadyArchived = await archiveSet.AsNoTracking()
                .Where(archived => ids.Contains(archived.Id))
                .Select(archived => archived.Id)
                .ToListAsync(cancellationToken);
            var alreadyArchivedSet = new HashSet<Guid>(alreadyArchived);

            var toInsert = batch.Where(log => !alreadyArchivedSet.Contains(log.Id)).ToList();

            // EF Core requires an explicit transaction to run inside the execution strategy when a
            // retrying strategy is configured.
            await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
            {
                using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
                try
                {
                    archiveSet.AddRange(toInsert.Select(log => new AuditLogArchive
                    {
                        Id = log.Id,
                        Action = log.Action,
                        EntityType = log.EntityType,
                        EntityId = log.EntityId,
                        RequestHandler = log.RequestHandler,
                        CorrelationId = log.CorrelationId,
                        IdUser = log.IdUser,
                        IdUserSession = log.IdUserSession,
                        Username = log.Username,
                        DisplayName = log.DisplayName,
                        Success = log.Success,
                        Message = log.Message,
                        MetadataJson = log.MetadataJson,
                        CreatedAt = log.CreatedAt,
                        UpdatedAt = log.UpdatedAt,
                        DeletedAt = log.DeletedAt,
                        ArchivedAt = now
                    }));

                    // The token overload skips BaseDatabase's timestamps, so the rows keep their CreatedAt.
                    await db.SaveChangesAsync(cancellationToken);

                    // Delete every Id that is now (or already was) in the
                    // archive table.
                    await hotSet.Where(log => ids.Contains(log.Id))
                        .ExecuteDeleteAsync(cancellationToken);

                    // The archive insert and the hot delete commit together, so after commit a row
                    // is in exactly one of the two tables.
                    await transaction.CommitAsync(cancellationToken);
                }
                catch
                {
                    // The exception reaches RunCycleAsync, which records it and ends the pass.
                    // Batches committed earlier in the pass stay committed.
                    await transaction.RollbackAsync(cancellationToken);
                    throw;
                }
            });

            // Counts every Id removed from the hot table, including ones that were already in the
            // archive.
            totalArchived += batch.Count;

            // When the loop sees a short batch (fewer than BatchSize), the
            // backlog is empty and we can stop. The rows that already
            // existed in the archive table are still counted in
            // totalArchived.
            if (batch.Count < rotation.BatchSize)
            {
                return totalArchived;
            }
        }

        return totalArchived;
    }

    private async Task<int> PurgeArchiveAsync(TimeSpan retention, CancellationToken cancellationToken)
    {
        var archive = _options.Archive;
        // Measured from the row's original CreatedAt, not ArchivedAt. With 90 days hot and 365
        // days archive retention, a row stays about 275 days in the archive.
        var cutoff = DateTime.UtcNow - retention;

        int totalPurged = 0;
        while (totalPurged < archive.MaxPurgeRowsPerRun)
        {
            cancellationToken.ThrowIfCancellationRequested();

            using var db = _databaseFactory();
            var archiveSet = db.GetDbSet<AuditLogArchive>();
            if (archiveSet is null)
            {
                return totalPurged;
            }

            // ExecuteDeleteAsync runs DELETE FROM … WHERE … without
            // materialising rows.
            var purged = await archiveSet
                .Where(log => log.CreatedAt < cutoff)
                .OrderBy(log => log.CreatedAt)
                .Take(archive.PurgeBatchSize)
                .ExecuteDeleteAsync(cancellationToken);

            if (purged == 0)
            {
                return totalPurged;
            }

            totalPurged += purged;
            // A short batch means no rows older than the cutoff remain.
            if (purged < archive.PurgeBatchSize)
            {
                return totalPurged;
            }
        }

        return totalPurged;
    }

    /// <summary>
    /// Stops future ticks only. A pass already running continues, and Start after Dispose throws
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _timer?.Dispose();
        _timer = null;
    }
}
