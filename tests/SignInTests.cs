/*
 * Drives the sign-in handlers end to end over real WebSocket connections to the BaseDatabase
 * server: Login, Authenticate, Logout, CheckRecoveryKey and ResetPassword, plus the admin and
 * permission gates on other handlers. Each test makes its own users with ServerFixture.CreateUser,
 * so tests stay independent even though they share one database. Replies are judged by their
 * integer status: -3 answers an unknown handler name, -4 a refused one, and any other status comes
 * from the handler itself. Sign-in belongs to the connection, so after Login later requests on the
 * same socket act as that user.
 */
using System.Text.Json;
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers;
using Xunit;

namespace FENREVIA.Framework.Backend.Tests;

/// <summary>
/// The sign-in jobs, as a client runs them over WebSocketServer.
/// </summary>
[Collection("Server")]
public class SignInTests(ServerFixture fixture)
{
    /// <summary>
    /// Reads the numeric status from a reply's data part.
    /// </summary>
    private static int Status(JsonElement data) => data.GetProperty("status").GetInt32();

    [Fact]
    public async Task Login_over_a_websocket_answers_the_token_and_the_user_without_password_or_recovery_key()
    {
        var user = ServerFixture.CreateUser();
        // A live recovery key is given first, so the reply can be checked for not leaking it.
        var key = GiveRecoveryKey(user, DateTime.UtcNow.AddHours(1));
        using var socket = await fixture.ConnectAsync();
        var id = Guid.NewGuid();

        // Sends the raw envelope instead of using SendAsync, so the whole reply, id included, can
        // be searched.
        var reply = await ServerFixture.SendRawAsync(socket, JsonSerializer.Serialize(new
        {
            id,
            name = "Login",
            data = new { username = user.Username, password = ServerFixture.Password }
        }));

        Assert.Equal(id, reply.GetProperty("id").GetGuid());
        var data = reply.GetProperty("data");
        Assert.Equal((int)LoginStatus.Success, Status(data));
        Assert.NotEmpty(data.GetProperty("token").GetString()!);
        Assert.Equal(user.Username, data.GetProperty("user").GetProperty("username").GetString());
        // No property name or value anywhere in the reply may contain "password" in any casing,
        // and the recovery key's text must not appear either.
        Assert.DoesNotContain("password", reply.GetRawText(), StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain(key.ToString(), reply.GetRawText());
    }

    [Fact]
    public async Task Login_accepts_the_email_and_refuses_wrong_credentials()
    {
        var user = ServerFixture.CreateUser();
        using var socket = await fixture.ConnectAsync();

        // The username field also accepts the email; a wrong password, an unknown name and empty
        // values all get the same InvalidCredentials status.
        Assert.Equal((int)LoginStatus.Success, Status(await ServerFixture.SendAsync(socket, "Login", new { username = user.Email, password = ServerFixture.Password })));
        Assert.Equal((int)LoginStatus.InvalidCredentials, Status(await ServerFixture.SendAsync(socket, "Login", new { username = user.Username, password = "wrong" })));
        Assert.Equal((int)LoginStatus.InvalidCredentials, Status(await ServerFixture.SendAsync(socket, "Login", new { username = "nobody", password = ServerFixture.Password })));
        Assert.Equal((int)LoginStatus.InvalidCredentials, Status(await ServerFixture.SendAsync(socket, "Login", new { username = "", password = "" })));
    }

    [Fact]
    public async Task A_signed_in_connection_reaches_authenticated_handlers_and_keeps_its_session_alive()
    {
        var user = ServerFixture.CreateUser();
        using var socket = await fixture.ConnectAsync();
        // Before sign-in, an authenticated handler is refused with -4 and a message that mentions
        // authentication.
        var anonymous = await ServerFixture.SendAsync(socket, "GetAuditLog", new { id = Guid.NewGuid() });
        Assert.Equal(-4, Status(anonymous));
        Assert.Contains("Authentication", anonymous.GetProperty("message").GetString());

        var login = await ServerFixture.SendAsync(socket, "Login", new { username = user.Username, password = ServerFixture.Password });
        var reply = await ServerFixture.SendAsync(socket, "GetAuditLog", new { id = Guid.NewGuid() });

        Assert.Equal(1, Status(reply)); // NotFound: the handler ran
        // The token's id claim holds the session id, which leads to the stored UserSession; an
        // expiration more than 300 days ahead shows the session is kept long-lived.
        var token = TokenService.ValidateToken(login.GetProperty("token").GetString()!);
        var sessionId = Guid.Parse(token.Claims.First(claim => claim.Type == "id").Value);
        using var database = new BaseDatabase();
        var session = database.UserSessions.Single(s => s.Id == sessionId);
        Assert.True(session.ExpirationDate > DateTime.UtcNow.AddDays(300));
    }

    [Fact]
    public async Task Dispatch_answers_unknown_names_with_minus_3()
    {
        using var socket = await fixture.ConnectAsync();

        // A name with no registered handler gets -3, and the message echoes the name.
        var reply = await ServerFixture.SendAsync(socket, "NoSuchHandler", new { });

        Assert.Equal(-3, Status(reply));
        Assert.Contains("NoSuchHandler", reply.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Authenticate_tells_valid_tampered_unknown_and_expired_tokens_apart()
    {
        var user = ServerFixture.CreateUser();
        using var first = await fixture.ConnectAsync();
        var token = (await ServerFixture.SendAsync(first, "Login", new { username = user.Username, password = ServerFixture.Password }))
            .GetProperty("token").GetString()!;
        // A token for a session id that was never stored, expiring after one second, for the
        // expiry check after the wait below.
        var expiring = TokenService.GenerateTokenString(user, Guid.NewGuid(), DateTime.UtcNow.AddSeconds(1));
        // Changes one character five places into the signature, which follows the last dot, so
        // header and payload stay intact; A becomes B and anything else becomes A, so the
        // character always differs.
        var signature = token.LastIndexOf('.') + 5;
        var tampered = token[..signature] + (token[signature] == 'A' ? 'B' : 'A') + token[(signature + 1)..];

        using var socket = await fixture.ConnectAsync();
        var valid = await ServerFixture.SendAsync(socket, "Authenticate", new { token });
        Assert.Equal((int)AuthenticateStatus.Success, Status(valid));
        Assert.Equal(user.Username, valid.GetProperty("user").GetProperty("username").GetString());
        // A tampered signature gives InvalidToken, while a properly signed token whose session was
        // never stored gives TokenNotFound.
        Assert.Equal((int)AuthenticateStatus.InvalidToken, Status(await ServerFixture.SendAsync(socket, "Authenticate", new { token = tampered })));
        Assert.Equal((int)AuthenticateStatus.TokenNotFound, Status(await ServerFixture.SendAsync(socket, "Authenticate",
            new { token = TokenService.GenerateTokenString(user, Guid.NewGuid()) })));
        // Waits a little over two seconds so the one-second token is surely past its expiration.
        await Task.Delay(2100);
        Assert.Equal((int)AuthenticateStatus.ExpiredToken, Status(await ServerFixture.SendAsync(socket, "Authenticate", new { token = expiring })));
    }

    [Fact]
    public async Task Logout_ends_the_session_for_this_connection_and_for_its_token()
    {
        var user = ServerFixture.CreateUser();
        using var socket = await fixture.ConnectAsync();
        var token = (await ServerFixture.SendAsync(socket, "Login", new { username = user.Username, password = ServerFixture.Password }))
            .GetProperty("token").GetString()!;

        // Logout drops this connection's sign-in, so the same socket is refused again, and it ends
        // the token's session, so another connection gets TokenNotFound with it.
        Assert.Equal((int)LogoutStatus.Success, Status(await ServerFixture.SendAsync(socket, "Logout", new { })));
        Assert.Equal(-4, Status(await ServerFixture.SendAsync(socket, "GetAuditLog", new { id = Guid.NewGuid() })));

        using var other = await fixture.ConnectAsync();
        Assert.Equal((int)AuthenticateStatus.TokenNotFound, Status(await ServerFixture.SendAsync(other, "Authenticate", new { token })));
    }

    /// <summary>
    /// Sets a fresh recovery key and its expiration on the stored user through a separate context,
    /// and returns the key.
    /// </summary>
    private static Guid GiveRecoveryKey(User user, DateTime expiration)
    {
        using var database = new BaseDatabase();
        var stored = database.Users.Single(u => u.Id == user.Id);
        stored.RecoveryKey = Guid.NewGuid();
        stored.RecoveryKeyExpiration = expiration;
        database.SaveChanges();
        return stored.RecoveryKey.Value;
    }

    [Fact]
    public async Task CheckRecoveryKey_answers_for_valid_malformed_unknown_and_expired_keys()
    {
        var valid = GiveRecoveryKey(ServerFixture.CreateUser(), DateTime.UtcNow.AddHours(1));
        var expired = GiveRecoveryKey(ServerFixture.CreateUser(), DateTime.UtcNow.AddHours(-1));
        using var socket = await fixture.ConnectAsync();

        // Malformed text gives InvalidKey, an unknown Guid gives KeyNotFound, and a key past its
        // expiration gives KeyExpired.
        Assert.Equal((int)CheckRecoveryKeyStatus.Success, Status(await ServerFixture.SendAsync(socket, "CheckRecoveryKey", new { key = valid })));
        Assert.Equal((int)CheckRecoveryKeyStatus.InvalidKey, Status(await ServerFixture.SendAsync(socket, "CheckRecoveryKey", new { key = "not-a-guid" })));
        Assert.Equal((int)CheckRecoveryKeyStatus.KeyNotFound, Status(await ServerFixture.SendAsync(socket, "CheckRecoveryKey", new { key = Guid.NewGuid() })));
        Assert.Equal((int)CheckRecoveryKeyStatus.KeyExpired, Status(await ServerFixture.SendAsync(socket, "CheckRecoveryKey", new { key = expired })));
    }

    [Fact]
    public async Task ResetPassword_stores_the_new_password_once_and_refuses_bad_keys_and_empty_passwords()
    {
        var user = ServerFixture.CreateUser();
        var key = GiveRecoveryKey(user, DateTime.UtcNow.AddHours(1));
        var expired = GiveRecoveryKey(ServerFixture.CreateUser(), DateTime.UtcNow.AddHours(-1));
        using var socket = await fixture.ConnectAsync();

        // A whitespace-only password gives PasswordTooSimple even with a valid key; the order of
        // the last two calls matters, because a successful reset uses up the key and reusing it
        // gives KeyNotFound.
        Assert.Equal((int)ResetPasswordStatus.PasswordTooSimple, Status(await ServerFixture.SendAsync(socket, "ResetPassword", new { key, password = "  " })));
        Assert.Equal((int)ResetPasswordStatus.InvalidKey, Status(await ServerFixture.SendAsync(socket, "ResetPassword", new { key = "x", password = "New-456" })));
        Assert.Equal((int)ResetPasswordStatus.KeyExpired, Status(await ServerFixture.SendAsync(socket, "ResetPassword", new { key = expired, password = "New-456" })));
        Assert.Equal((int)ResetPasswordStatus.Success, Status(await ServerFixture.SendAsync(socket, "ResetPassword", new { key, password = "New-456" })));
        Assert.Equal((int)ResetPasswordStatus.KeyNotFound, Status(await ServerFixture.SendAsync(socket, "ResetPassword", new { key, password = "Other-789" })));

        // Afterwards only the new password signs in.
        Assert.Equal((int)LoginStatus.Success, Status(await ServerFixture.SendAsync(socket, "Login", new { username = user.Username, password = "New-456" })));
        Assert.Equal((int)LoginStatus.InvalidCredentials, Status(await ServerFixture.SendAsync(socket, "Login", new { username = user.Username, password = ServerFixture.Password })));
    }

    [Fact]
    public async Task AdminNeeded_refuses_a_plain_user_and_admits_an_admin_by_flag_or_by_profile()
    {
        using var plain = await fixture.SignInAsync(ServerFixture.CreateUser());
        using var byFlag = await fixture.SignInAsync(ServerFixture.CreateUser(isAdmin: true));
        // Admin rights come from the user's own flag or from the profile's flag, so both of these
        // users should get status 0.
        using var byProfile = await fixture.SignInAsync(ServerFixture.CreateUser(profile: new UserProfile { IsAdmin = true }));

        var refused = await ServerFixture.SendAsync(plain, "GetAllUserProfiles", new { });
        Assert.Equal(-4, Status(refused));
        // The refusal for the plain user uses -4, like missing authentication, but its message
        // mentions admin.
        Assert.Contains("Admin", refused.GetProperty("message").GetString());
        Assert.Equal(0, Status(await ServerFixture.SendAsync(byFlag, "GetAllUserProfiles", new { })));
        Assert.Equal(0, Status(await ServerFixture.SendAsync(byProfile, "GetAllUserProfiles", new { })));
    }

    [Fact]
    public async Task PermissionsNeeded_lists_every_missing_permission_and_counts_the_profile_ones()
    {
        using var without = await fixture.SignInAsync(ServerFixture.CreateUser());
        // The two required permissions are split, one on the profile and one on the user, so
        // passing proves both sources count.
        using var with = await fixture.SignInAsync(ServerFixture.CreateUser(
            profile: new UserProfile { Permissions = ["documents.write"] }, permissions: ["documents.read"]));

        var refused = await ServerFixture.SendAsync(without, "EditDocuments", new { });
        Assert.Equal(-4, Status(refused));
        // The refusal lists every missing permission, comma-separated, in the attribute's order; a
        // permitted call reaches the handler, whose empty reply has no status field.
        Assert.Contains("documents.read, documents.write", refused.GetProperty("message").GetString());
        Assert.False((await ServerFixture.SendAsync(with, "EditDocuments", new { })).TryGetProperty("status", out _));
    }
}
