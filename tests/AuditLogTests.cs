/*
 * Integration tests over the shared server fixture. Each test signs a new user in over a
 * WebSocket, sends handler messages, then reads back what the server wrote to AuditLogs,
 * ErrorMonitoringEvents, ErrorMonitoringOccurrences or TrackingEvents through a separate
 * BaseDatabase. Rows are filtered by the new user's id, so rows written by other tests are not
 * counted, and the sign-in writes that user's first row whenever writing is enabled. Tests that
 * change the static AuditLogService options restore them in finally blocks, because the running
 * server shares those options.
 */
using System.Net.WebSockets;
using System.Text.Json;
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.Services;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace FENREVIA.Framework.Backend.Tests;

/// <summary>
/// The automatic audit log, error monitoring and tracking events, seen through the rows that the
/// servers' message handlers write.
/// </summary>
[Collection("Server")]
public class AuditLogTests(ServerFixture fixture)
{
    /// <summary>
    /// Opens its own context on each call and orders rows by CreatedAt, so positional asserts
    /// follow the order in which the messages were sent.
    /// </summary>
    private static List<AuditLog> RowsOf(User user)
    {
        using var database = new BaseDatabase();
        return database.AuditLogs.Where(log => log.IdUser == user.Id).OrderBy(log => log.CreatedAt).ToList();
    }

    private async Task<(User, ClientWebSocket)> SignedInAsync(bool isAdmin = false, bool callerDatabase = false)
    {
        var user = ServerFixture.CreateUser(isAdmin);
        return (user, await fixture.SignInAsync(user, callerDatabase));
    }

    [Fact]
    public async Task Each_handler_call_writes_one_row_with_its_action_entity_user_and_redacted_request()
    {
        var (user, socket) = await SignedInAsync(isAdmin: true);
        // The new profile's id is read from the reply so it can be compared with the EntityId of
        // the create row.
        var profile = (await ServerFixture.SendAsync(socket, "SaveUserProfile", new { data = new { isAdmin = false } }))
            .GetProperty("data").GetProperty("id").GetGuid();
        // Sending an existing user's id makes the save count as an update. The password field lets
        // the test check redaction in the stored request.
        await ServerFixture.SendAsync(socket, "SaveUser", new { data = new { id = user.Id, username = user.Username }, password = ServerFixture.Password });

        var rows = RowsOf(user);
        // One row per call, named by the handler class.
        Assert.Equal(new[] { "LoginRequestHandler", "SaveUserProfileRequestHandler", "SaveUserRequestHandler" }, rows.Select(r => r.RequestHandler));
        var (login, save, update) = (rows[0], rows[1], rows[2]);
        Assert.Equal(("login", "Login", true), (login.Action, login.EntityType, login.Success));
        // Redaction is checked two ways: the marker is present and the raw password appears
        // nowhere in the metadata.
        Assert.Contains("\"password\":\"[REDACTED]\"", login.MetadataJson);
        Assert.DoesNotContain(ServerFixture.Password, login.MetadataJson);
        Assert.Equal(("create", "UserProfile", profile.ToString()), (save.Action, save.EntityType, save.EntityId));
        Assert.Equal(("update", "User", user.Id.ToString()), (update.Action, update.EntityType, update.EntityId));
        Assert.Equal((user.Username, user.Name), (update.Username, update.DisplayName));
        Assert.NotEqual(Guid.Empty, update.IdUserSession!.Value);
        // The login row and the later update row on the same socket carry the same correlation id.
        Assert.Equal(login.CorrelationId, update.CorrelationId);
        // A handler row's metadata holds the request and a durationMs value.
        var metadata = JsonDocument.Parse(update.MetadataJson!).RootElement;
        Assert.Equal("[REDACTED]", metadata.GetProperty("request").GetProperty("password").GetString());
        Assert.True(metadata.GetProperty("durationMs").GetInt32() >= 0);
        socket.Dispose();
    }

    [Fact]
    public async Task Actions_and_entity_types_come_from_the_handler_name()
    {
        var (user, socket) = await SignedInAsync(isAdmin: true, callerDatabase: true);
        // The document is inserted first, so ArchiveDocuments has a real id to record as its
        // EntityId.
        var document = new Document { Title = "audited" };
        using (var database = new TestDatabase())
        {
            database.Documents.Add(document);
            database.SaveChanges();
        }

        await ServerFixture.SendAsync(socket, "ArchiveDocuments", new { ids = new[] { document.Id.ToString() } });
        // A copyOfId makes this save count as "copy" rather than "create".
        await ServerFixture.SendAsync(socket, "SaveUserProfile", new { data = new { isAdmin = false }, copyOfId = Guid.NewGuid() });
        await ServerFixture.SendAsync(socket, "DeleteUser", new { ids = new[] { Guid.NewGuid().ToString() } });
        await ServerFixture.SendAsync(socket, "ResetPassword", new { key = "x", password = "y" });
        await ServerFixture.SendAsync(socket, "UpdateDocumentsSql", new { type = "Document" });
        await ServerFixture.SendAsync(socket, "EditDocuments", new { });

        // Skip(1) drops the login row. The pairs show how a handler name is split: a known leading
        // verb becomes the action and the rest the entity type. A save with a copy id gives
        // "copy", and EditDocuments, with no known verb, gets its snake_case name as the action
        // and the whole name as the entity type.
        var rows = RowsOf(user).Skip(1).Select(r => (r.Action, r.EntityType)).ToArray();
        Assert.Equal(new[]
        {
            ("archive", "Documents"), ("copy", "UserProfile"), ("delete", "User"),
            ("reset", "Password"), ("update", "DocumentsSql"), ("edit_documents", "EditDocuments")
        }, rows);
        // The archive row takes its EntityId from the single id that was sent.
        Assert.Equal(document.Id.ToString(), RowsOf(user)[1].EntityId);
        socket.Dispose();
    }

    [Fact]
    public async Task Ignored_handlers_write_no_row()
    {
        // Server-level ignores take an exact handler name and a name prefix, and the global list
        // adds Logout for every server.
        fixture.Server.ConfigureAutomaticAuditLogIgnores(ignores => ignores.IgnoreHandler("ResetPassword").IgnorePrefix("Edit"));
        WebSocketMessageHandler.ConfigureGlobalAutomaticAuditLogIgnores(ignores => ignores.IgnoreHandler("Logout"));
        var (user, socket) = await SignedInAsync();

        await ServerFixture.SendAsync(socket, "GetAuditLog", new { id = Guid.NewGuid() });
        await ServerFixture.SendAsync(socket, "CheckRecoveryKey", new { key = "x" });
        await ServerFixture.SendAsync(socket, "SendTrackingEvent", new { data = new { name = "opened" } });
        await ServerFixture.SendAsync(socket, "ResetPassword", new { key = "x", password = "y" });
        await ServerFixture.SendAsync(socket, "EditDocuments", new { });
        await ServerFixture.SendAsync(socket, "Fail", new { code = "audited" });
        await ServerFixture.SendAsync(socket, "Logout", new { });

        // Only the login and Fail rows remain. GetAuditLog, CheckRecoveryKey and SendTrackingEvent
        // write no row even though neither ignore list names them.
        Assert.Equal(new[] { "LoginRequestHandler", "FailRequestHandler" }, RowsOf(user).Select(r => r.RequestHandler));
        socket.Dispose();
    }

    [Fact]
    public async Task Failures_keep_their_message_and_oversized_metadata_is_replaced()
    {
        var (user, socket) = await SignedInAsync();
        var code = Guid.NewGuid().ToString();
        await ServerFixture.SendAsync(socket, "Fail", new { code });
        await ServerFixture.SendAsync(socket, "Login", new { username = user.Username, password = "wrong" });
        // The 20-byte cap applies only to the third Fail call, whose metadata is larger and is
        // replaced by the truncation marker. The finally block puts back 64_000.
        AuditLogService.Configure(options => options.Write.MetadataJsonMaxBytes = 20);
        try
        {
            await ServerFixture.SendAsync(socket, "Fail", new { code = "big" });
        }
        finally
        {
            AuditLogService.Configure(options => options.Write.MetadataJsonMaxBytes = 64_000);
        }

        var rows = RowsOf(user);
        // Row 1 keeps the thrown exception's message. Row 2 shows that a login with a non-success
        // status is recorded as a failure with a message naming that status.
        Assert.Equal((false, "Failure " + code), (rows[1].Success, rows[1].Message));
        Assert.Equal((false, "Request handler \"Login\" completed with status \"InvalidCredentials\"."), (rows[2].Success, rows[2].Message));
        var marker = JsonDocument.Parse(rows[3].MetadataJson!).RootElement;
        Assert.True(marker.GetProperty("truncated").GetBoolean());
        Assert.Equal(20, marker.GetProperty("maxBytes").GetInt32());
        socket.Dispose();
    }

    [Fact]
    public async Task Nothing_is_written_while_writing_is_disabled()
    {
        var user = ServerFixture.CreateUser();
        // Writing is turned off before the sign-in, so not even the login row is written.
        AuditLogService.Configure(options => options.Write.Enabled = false);
        try
        {
            using var socket = await fixture.SignInAsync(user);
            await ServerFixture.SendAsync(socket, "Fail", new { code = "quiet" });
        }
        finally
        {
            AuditLogService.Configure(options => options.Write.Enabled = true);
        }

        Assert.Empty(RowsOf(user));
    }

    [Fact]
    public async Task A_throwing_handler_records_one_event_and_an_occurrence_per_call()
    {
        var (user, socket) = await SignedInAsync();
        var code = Guid.NewGuid().ToString();

        var first = await ServerFixture.SendAsync(socket, "Fail", new { code });
        await ServerFixture.SendAsync(socket, "Fail", new { code });

        // A throwing handler answers with status -3 and the exception message.
        Assert.Equal(-3, first.GetProperty("status").GetInt32());
        Assert.Equal("Failure " + code, first.GetProperty("message").GetString());
        using var database = new BaseDatabase();
        // Single confirms that both calls with the same message were grouped into one event, which
        // counts two occurrences that each carry the user.
        var monitoringEvent = database.ErrorMonitoringEvents.Single(e => e.Message == "Failure " + code);
        var occurrences = database.ErrorMonitoringOccurrences.Where(o => o.IdEvent == monitoringEvent.Id).ToList();
        Assert.Equal((2, "System.InvalidOperationException", "backend.websocket"), (monitoringEvent.OccurrenceCount, monitoringEvent.Type, monitoringEvent.Source));
        Assert.Equal(2, occurrences.Count);
        Assert.All(occurrences, o => Assert.Equal((user.Id, user.Username), (o.IdUser!.Value, o.UserUsername)));
        Assert.Contains("\"requestHandler\":\"Fail\"", occurrences[0].ContextJson);
        Assert.Contains("FailRequestHandler", occurrences[0].StackTrace);
        socket.Dispose();
    }

    [Fact]
    public async Task CaptureExceptionAsync_gives_another_source_a_new_event()
    {
        using var database = new BaseDatabase();
        // The context is built by hand with no socket, so the service is called directly.
        var rhContext = new FENREVIA.Framework.Backend.RequestHandlers.RequestHandlerContext { Database = database };
        var exception = new TimeoutException("Slow " + Guid.NewGuid());

        await ErrorMonitoringService.CaptureExceptionAsync(rhContext, exception, new ErrorMonitoringCaptureInput { Url = "/a" });
        // The same exception object with a different Source starts a new event instead of joining
        // the first one.
        var other = await ErrorMonitoringService.CaptureExceptionAsync(rhContext, exception, new ErrorMonitoringCaptureInput { Source = "frontend" });

        Assert.True(other.IsNewEvent);
    }

    [Fact]
    public async Task SendTrackingEvent_stores_the_event_of_a_signed_in_user()
    {
        // The unique name lets Single find only this test's event.
        var name = "clicked-" + Guid.NewGuid().ToString("N")[..8];
        using var anonymous = await fixture.ConnectAsync();
        var (_, socket) = await SignedInAsync();

        var refused = await ServerFixture.SendAsync(anonymous, "SendTrackingEvent", new { data = new { name } });
        var stored = await ServerFixture.SendAsync(socket, "SendTrackingEvent", new { data = new { name, metadataJson = "{\"button\":\"ok\"}" } });

        // The anonymous socket is refused with -4. The signed-in call succeeds and stores
        // metadataJson verbatim.
        Assert.Equal(-4, refused.GetProperty("status").GetInt32());
        Assert.Equal(0, stored.GetProperty("status").GetInt32());
        using var database = new BaseDatabase();
        Assert.Equal("{\"button\":\"ok\"}", database.TrackingEvents.Single(e => e.Name == name).MetadataJson);
        socket.Dispose();
    }
}
