/*
 * Each query test seeds three AuditLog rows under a unique EntityType marker, pins their CreatedAt
 * to fixed days, and queries over a signed-in, non-admin socket. Every query is filtered by that
 * marker, so rows from other tests are ignored. The rotation tests build AuditLogRotationService
 * directly on a BaseDatabase factory and run it. They then read AuditLogs and AuditLogsArchive,
 * and the archive and combined queries, to confirm rows moved once and were purged later.
 */
using System.Net.WebSockets;
using System.Text.Json;
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.Services;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace FENREVIA.Framework.Backend.Tests;

/// <summary>
/// The audit log queries, on the live table, on the archive and on both, and the rotation between
/// them.
/// </summary>
[Collection("Server")]
public class AuditLogQueryTests(ServerFixture fixture)
{
    /// <summary>
    /// Day1 and Day2 are one day apart; the CreatedAt cases rely on that gap, and the rotation
    /// tests expect both to lie outside the thirty-day retention set in RotateAsync.
    /// </summary>
    private static readonly DateTime Day1 = new(2026, 1, 1, 8, 0, 0), Day2 = new(2026, 1, 2, 8, 0, 0);

    /// <summary>
    /// Three rows of one entity type; their CreatedAt is set afterwards, since saving stamps it.
    /// </summary>
    private static (string marker, AuditLog[] rows) SeedLiveRows()
    {
        var marker = "Q" + Guid.NewGuid().ToString("N")[..10];
        // Row one fills every field, row two is the one that fails and is soft-deleted, and row
        // three leaves EntityId, DisplayName and MetadataJson empty, so the isNull cases hit only
        // it.
        var rows = new[]
        {
            new AuditLog { EntityType = marker, Action = "create", EntityId = "e1", RequestHandler = "H1", CorrelationId = Guid.NewGuid(), Username = "ann", DisplayName = "Ann A", Success = true, Message = "first message", MetadataJson = "{\"k\": 1}" },
            new AuditLog { EntityType = marker, Action = "update", EntityId = "e2", RequestHandler = "H2", Username = "bob", DisplayName = "Bob B", Success = false, Message = "second", MetadataJson = "{\"k\": 2}" },
            new AuditLog { EntityType = marker, Action = "update", RequestHandler = "H2", Username = "bob", Success = true, Message = "third" }
        };
        using var database = new BaseDatabase();
        database.AuditLogs.AddRange(rows);
        database.SaveChanges();
        // Setting DeletedAt on the tracked row and saving again soft-deletes row two;
        // GetAllAuditLogs then skips it, while the DeletedAt filter still finds it.
        rows[1].DeletedAt = Day2;
        database.SaveChanges();
        // ExecuteUpdate writes straight to the table without going through SaveChanges, so the
        // fixed CreatedAt values stay: row one gets Day1, rows two and three get Day2.
        database.AuditLogs.Where(r => r.Id == rows[0].Id).ExecuteUpdate(s => s.SetProperty(r => r.CreatedAt, Day1));
        database.AuditLogs.Where(r => r.EntityType == marker && r.Id != rows[0].Id).ExecuteUpdate(s => s.SetProperty(r => r.CreatedAt, Day2));
        return (marker, rows);
    }

    private static object Leaf(string field, string @operator, object? value = null) => new { field, @operator, value };

    /// <summary>
    /// The marker condition always comes first, joined by the optional extra one. Properties of
    /// extra are copied over the request and replace same-named keys. DeepClone is needed because a
    /// System.Text.Json node already attached to one parent cannot be added to another.
    /// </summary>
    private static async Task<JsonElement> QueryAsync(ClientWebSocket socket, string name, string marker, object? condition = null, object? extra = null)
    {
        var conditions = condition == null ? new[] { Leaf("EntityType", "equals", marker) } : new[] { Leaf("EntityType", "equals", marker), condition };
        var request = JsonSerializer.SerializeToNode(new { conditions, getCount = true })!.AsObject();
        foreach (var property in JsonSerializer.SerializeToNode(extra ?? new { })!.AsObject().ToList())
            request[property.Key] = property.Value?.DeepClone();
        return await ServerFixture.SendAsync(socket, name, request);
    }

    private static string[] Column(JsonElement reply, string column) =>
        reply.GetProperty("data").EnumerateArray().Select(row => row.GetProperty(column).GetString()!).ToArray();

    [Fact]
    public async Task GetAuditLogs_filters_each_mapped_field()
    {
        var (marker, rows) = SeedLiveRows();
        using var socket = await fixture.SignInAsync(ServerFixture.CreateUser());
        var (first, second, third) = (rows[0].Id.ToString(), rows[1].Id.ToString(), rows[2].Id.ToString());
        // Traces: inRange 01-02 to 01-03 catches the Day2 rows and before 01-02 catches the Day1
        // row. "Bob B" is the only DisplayName containing "B", and NOT over Action "update" leaves
        // the create row. The uppercase "NOT" is accepted.
        var cases = new (object condition, string[] ids)[]
        {
            (Leaf("Id", "equals", first), [first]),
            (Leaf("CreatedAt", "inRange", new[] { "2026-01-02", "2026-01-03" }), [second, third]),
            (Leaf("CreatedAt", "before", "2026-01-02"), [first]),
            (Leaf("Action", "inArray", new[] { "create" }), [first]),
            (Leaf("EntityId", "isNull"), [third]),
            (Leaf("RequestHandler", "startsWith", "H2"), [second, third]),
            (Leaf("CorrelationId", "equals", rows[0].CorrelationId.ToString()), [first]),
            (Leaf("Username", "notEquals", "bob"), [first]),
            (Leaf("DisplayName", "contains", "B"), [second]),
            (Leaf("Success", "equals", "false"), [second]),
            (Leaf("Message", "endsWith", "message"), [first]),
            (Leaf("MetadataJson", "contains", "2"), [second]),
            (Leaf("DeletedAt", "isNotNull"), [second]),
            (new { @operator = "NOT", children = new[] { Leaf("Action", "equals", "update") } }, [first]),
            (new { @operator = "or", children = new[] { Leaf("EntityId", "equals", "e1"), Leaf("EntityId", "equals", "e2") } }, [first, second]),
        };

        foreach (var (condition, ids) in cases)
        {
            var reply = await QueryAsync(socket, "GetAuditLogs", marker, condition);
            // Both sides are sorted because no orderBy is sent, and count must equal the number of
            // matches.
            Assert.Equal(ids.Order(), Column(reply, "Id").Order());
            Assert.Equal(ids.Length, reply.GetProperty("count").GetInt64());
        }
    }

    [Fact]
    public async Task GetAuditLogs_orders_with_ties_broken_pages_and_lists_unique_values()
    {
        var (marker, rows) = SeedLiveRows();
        using var socket = await fixture.SignInAsync(ServerFixture.CreateUser());
        // Trace: Action DESC puts the two "update" rows before "create"; Success ASC then puts row
        // two (false) before row three (true), giving two, three, one.
        var orderBy = new[] { new { field = "Action", direction = "DESC" }, new { field = "Success", direction = "ASC" } };

        var ordered = await QueryAsync(socket, "GetAuditLogs", marker, extra: new { orderBy });
        // Skipping one row and taking one returns row three, while count still covers all three
        // matches.
        var page = await QueryAsync(socket, "GetAuditLogs", marker, extra: new { orderBy, start = 1, length = 1 });
        // Bob appears on two rows but once in the unique list, sorted DESC as bob, ann.
        var names = await QueryAsync(socket, "GetAuditLogs", marker, extra: new { unique = true, returnColumns = new[] { "Username" }, orderBy = new[] { new { field = "Username", direction = "DESC" } } });
        var dates = await QueryAsync(socket, "GetAuditLogs", marker, extra: new { unique = true, returnColumns = new[] { "CreatedAt" } });
        // Two rows have no DeletedAt and one has Day2, and unique collapses them into two entries.
        var deletions = await QueryAsync(socket, "GetAuditLogs", marker, extra: new { unique = true, returnColumns = new[] { "DeletedAt" } });
        // The unknown sort field raises no error, and the Action ASC key puts the create row
        // first.
        var unknownFirst = await QueryAsync(socket, "GetAuditLogs", marker, extra: new { orderBy = new[] { new { field = "Unknown", direction = "DESC" }, new { field = "Action", direction = "ASC" } } });

        Assert.Equal(new[] { rows[1].Id, rows[2].Id, rows[0].Id }.Select(id => id.ToString()), Column(ordered, "Id"));
        Assert.Equal(new[] { rows[2].Id.ToString() }, Column(page, "Id"));
        Assert.Equal(3, page.GetProperty("count").GetInt64());
        Assert.Equal(new[] { "bob", "ann" }, Column(names, "Username"));
        Assert.Equal(2, Column(dates, "CreatedAt").Length);
        Assert.Equal(2, Column(deletions, "DeletedAt").Length);
        Assert.Equal(rows[0].Id.ToString(), Column(unknownFirst, "Id")[0]);
    }

    [Fact]
    public async Task GetAuditLog_and_GetAllAuditLogs_return_the_stored_rows()
    {
        var (_, rows) = SeedLiveRows();
        using var socket = await fixture.SignInAsync(ServerFixture.CreateUser());

        var one = await ServerFixture.SendAsync(socket, "GetAuditLog", new { id = rows[0].Id });
        var all = await ServerFixture.SendAsync(socket, "GetAllAuditLogs", new { });

        Assert.Equal("first message", one.GetProperty("data").GetProperty("message").GetString());
        var ids = all.GetProperty("data").EnumerateArray().Select(row => row.GetProperty("id").GetGuid()).ToList();
        Assert.Contains(rows[0].Id, ids);
        // The soft-deleted row two is missing from GetAllAuditLogs.
        Assert.DoesNotContain(rows[1].Id, ids);
    }

    /// <summary>
    /// A batch size of 2 makes three due rows take more than one batch. The returned total must
    /// equal the archived plus purged counts, and no run may record an error.
    /// </summary>
    private static async Task<int> RotateAsync(TimeSpan? archiveRetention = null)
    {
        var options = new AuditLogOptions();
        options.Rotation.RetentionPeriod = TimeSpan.FromDays(30);
        options.Rotation.BatchSize = 2;
        options.Archive.RetentionPeriod = archiveRetention;
        using var rotation = new AuditLogRotationService(() => new BaseDatabase(), options);
        var moved = await rotation.RunNowAsync();
        Assert.Null(rotation.Status.LastError);
        Assert.Equal(moved, rotation.Status.LastArchivedCount + rotation.Status.LastPurgedCount);
        return moved;
    }

    [Fact]
    public async Task Rotation_moves_old_rows_into_the_archive_once_and_the_queries_read_both()
    {
        // A first pass with 90-day archive retention clears rows other tests left due. The later
        // run then returns 3, which counts only this test's rows.
        await RotateAsync(TimeSpan.FromDays(90));
        var (marker, rows) = SeedLiveRows();
        var fresh = new AuditLog { EntityType = marker, Action = "recent" };
        using (var database = new BaseDatabase())
        {
            database.AuditLogs.Add(fresh);
            // An archive row already holds row three's id. After rotation each id appears once in
            // the archive and the live copy is gone, and row three still counts among the three
            // moved.
            database.AuditLogsArchive.Add(new AuditLogArchive { Id = rows[2].Id, EntityType = marker, Action = "update" });
            database.SaveChanges();
        }

        Assert.Equal(3, await RotateAsync());

        using (var database = new BaseDatabase())
        {
            // The row just added is newer than the retention and stays live.
            Assert.Equal(new[] { fresh.Id }, database.AuditLogs.Where(r => r.EntityType == marker).Select(r => r.Id));
            var archived = database.AuditLogsArchive.Where(r => r.EntityType == marker).ToList();
            Assert.Equal(rows.Select(r => r.Id).Order(), archived.Select(r => r.Id).Order());
            // Archiving keeps the original CreatedAt.
            Assert.Equal(Day1, archived.Single(r => r.Id == rows[0].Id).CreatedAt);
        }
        using var socket = await fixture.SignInAsync(ServerFixture.CreateUser());
        var archive = await QueryAsync(socket, "GetArchivedAuditLogs", marker, Leaf("ArchivedAt", "after", "2026-06-01"),
            new { orderBy = new[] { new { field = "CreatedAt", direction = "ASC" } } });
        Assert.Equal(rows[0].Id.ToString(), Column(archive, "Id")[0]);
        Assert.Equal(3, archive.GetProperty("count").GetInt64());
        var users = await QueryAsync(socket, "GetArchivedAuditLogs", marker, extra: new { unique = true, returnColumns = new[] { "Username" } });
        // The empty name can only come from the archive row inserted before rotation, so that row
        // was kept, not replaced by row three's copy with "bob".
        Assert.Equal(new[] { "", "ann", "bob" }, Column(users, "Username"));
        var archivedAt = await QueryAsync(socket, "GetArchivedAuditLogs", marker, extra: new { unique = true, returnColumns = new[] { "ArchivedAt" } });
        Assert.Equal(2, Column(archivedAt, "ArchivedAt").Length);

        // The combined query returns live and archived rows with IsArchived as "0" or "1". Sorting
        // on it ascending puts the one live row first.
        var both = await QueryAsync(socket, "GetAuditLogsWithArchive", marker, extra: new
        {
            columns = new[] { "Id", "IsArchived" },
            orderBy = new[] { new { field = "IsArchived", direction = "ASC" } }
        });
        Assert.Equal(new[] { "0", "1", "1", "1" }, Column(both, "IsArchived"));
        Assert.Equal(fresh.Id.ToString(), Column(both, "Id")[0]);
    }

    [Fact]
    public async Task Rotation_purges_archive_rows_past_the_archive_retention_and_its_timer_runs_it()
    {
        await RotateAsync(TimeSpan.FromDays(90));
        var (marker, _) = SeedLiveRows();
        Assert.Equal(3, await RotateAsync());

        // With a 90-day archive retention, the three rows archived just before are purged, and the
        // archive holds none under the marker.
        Assert.Equal(3, await RotateAsync(TimeSpan.FromDays(90)));
        using (var database = new BaseDatabase())
            Assert.Empty(database.AuditLogsArchive.Where(r => r.EntityType == marker));

        // Default options with no initial delay, so Start begins the first run right away.
        var options = new AuditLogOptions();
        options.Rotation.InitialDelay = TimeSpan.Zero;
        using var rotation = new AuditLogRotationService(() => new BaseDatabase(), options);
        rotation.Start();
        // Polls up to 100 times at 100 ms, roughly ten seconds, until the timer's run records its
        // completion.
        for (var i = 0; i < 100 && rotation.Status.LastRunCompletedAt == null; i++)
            await Task.Delay(100);
        Assert.NotNull(rotation.Status.LastRunCompletedAt);
        Assert.Null(rotation.Status.LastError);
    }
}
