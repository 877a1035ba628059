/*
 * Tests the auth rules: the TokenService JWT round trip and its refusals,
 * AuthService.EncryptPassword and HasPermission, the order of checks in the condition attributes'
 * Verify, the sign-out of an expired session, and the Environment reader. The class is in the
 * Server collection, so xUnit does not run it in parallel with the server tests while it changes
 * process-wide Environment values. SignedIn builds its context through
 * AuthService.UpdateRequestHandlerContext, so the contexts match what a sign-in sets up.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using FENREVIA.Framework.Backend.Exceptions;
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;
using FENREVIA.Framework.Backend.Services;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace FENREVIA.Framework.Backend.Tests;

/// <summary>
/// The rules under the sign-in jobs: tokens, password hashes, permissions, conditions and settings.
/// </summary>
[Collection("Server")]
public class AuthRulesTests
{
    /// <summary>
    /// Reads the private static SecurityKey field by reflection and signs with HS256, so tokens
    /// with chosen claims and times pass the signature check and can fail on expiry or claims
    /// alone.
    /// </summary>
    private static string SignedWithTheServerKey(IEnumerable<Claim> claims, DateTime notBefore, DateTime expires)
    {
        var key = (SecurityKey)typeof(TokenService).GetField("SecurityKey", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var credentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);
        return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: claims, notBefore: notBefore, expires: expires, signingCredentials: credentials));
    }

    /// <summary>
    /// Expiry defaults to one hour ahead, so the session counts as live unless a test passes a past
    /// time.
    /// </summary>
    private static RequestHandlerContext SignedIn(User user, DateTime? expiration = null)
    {
        var rhContext = new RequestHandlerContext();
        AuthService.UpdateRequestHandlerContext(rhContext, new UserSession { User = user, ExpirationDate = expiration ?? DateTime.UtcNow.AddHours(1) });
        return rhContext;
    }

    [Fact]
    public void TokenService_writes_the_claims_and_refuses_expired_forged_and_incomplete_tokens()
    {
        var user = new User { Id = Guid.NewGuid(), Username = "alice" };
        var sessionId = Guid.NewGuid();

        var token = TokenService.ValidateToken(TokenService.GenerateTokenString(user, sessionId));

        Assert.Equal(sessionId.ToString(), token.Claims.First(c => c.Type == "id").Value);
        Assert.Equal(user.Id.ToString(), token.Claims.First(c => c.Type == "userId").Value);
        Assert.Equal("alice", token.Claims.First(c => c.Type == "userName").Value);
        // Generated tokens are valid for more than 300 days.
        Assert.True(token.ValidTo > DateTime.UtcNow.AddDays(300));

        var claims = new[] { new Claim("id", sessionId.ToString()), new Claim("userId", user.Id.ToString()), new Claim("userName", "alice") };
        // An expired but correctly signed token raises ExpiredTokenException rather than
        // InvalidTokenException, so callers can tell the two apart.
        Assert.Throws<ExpiredTokenException>(() => TokenService.ValidateToken(
            SignedWithTheServerKey(claims, DateTime.UtcNow.AddHours(-2), DateTime.UtcNow.AddHours(-1))));
        // Dropping the userName claim makes an otherwise valid token invalid.
        Assert.Throws<InvalidTokenException>(() => TokenService.ValidateToken(
            SignedWithTheServerKey(claims.Take(2), DateTime.UtcNow, DateTime.UtcNow.AddHours(1))));
        // A token signed with a key of its own, not the server's, is refused as invalid.
        var foreignKey = new SigningCredentials(new SymmetricSecurityKey(new byte[32]), SecurityAlgorithms.HmacSha256);
        Assert.Throws<InvalidTokenException>(() => TokenService.ValidateToken(new JwtSecurityTokenHandler().WriteToken(
            new JwtSecurityToken(claims: claims, expires: DateTime.UtcNow.AddHours(1), signingCredentials: foreignKey))));
        Assert.Throws<InvalidTokenException>(() => TokenService.ValidateToken("not.a.token"));
        // A malformed string is invalid, while a blank one raises ArgumentException.
        Assert.Throws<ArgumentException>(() => TokenService.ValidateToken(" "));
    }

    [Fact]
    public void EncryptPassword_hashes_with_the_salt_of_PASSWORD_SALT_and_refuses_blank_passwords()
    {
        // Set returns the previous value for restoring later. The expected hash is the base64
        // SHA-256 of the password, an underscore and the salt: "secret_pepper".
        var previous = Environment.Set("PASSWORD_SALT", "pepper");
        try
        {
            var expected = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("secret_pepper")));
            Assert.Equal(expected, AuthService.EncryptPassword("secret"));
        }
        finally
        {
            // Puts back the previous salt, or "DefaultPasswordSalt" when none was set.
            Environment.Set("PASSWORD_SALT", previous ?? "DefaultPasswordSalt");
        }
        Assert.Throws<ArgumentException>(() => AuthService.EncryptPassword(" "));
    }

    [Fact]
    public void HasPermission_comes_from_the_admin_flags_the_user_or_the_profile()
    {
        // A context with no session has no permissions.
        Assert.False(AuthService.HasPermission(new RequestHandlerContext(), "a"));
        Assert.True(AuthService.HasPermission(SignedIn(new User { IsAdmin = true }), "a"));
        Assert.True(AuthService.HasPermission(SignedIn(new User { Profile = new UserProfile { IsAdmin = true } }), "a"));
        Assert.True(AuthService.HasPermission(SignedIn(new User { Permissions = ["a"] }), "a"));
        Assert.True(AuthService.HasPermission(SignedIn(new User { Profile = new UserProfile { Permissions = ["a"] } }), "a"));
        // A permission held neither by the user nor by a non-admin profile is refused.
        Assert.False(AuthService.HasPermission(SignedIn(new User { Permissions = ["b"], Profile = new UserProfile() }), "a"));
    }

    [Fact]
    public void Conditions_check_the_sign_in_first_then_the_expiry_then_the_rights()
    {
        // Being signed in is checked before admin rights, expiry before rights (an expired admin
        // gets ExpiredTokenException), and a live non-admin finally gets
        // AdminRightsNeededException.
        Assert.Throws<NotAuthenticatedException>(() => new AdminNeededAttribute().Verify(new RequestHandlerContext()));
        Assert.Throws<NotAuthenticatedException>(() => new AuthenticationNeededAttribute().Verify(new RequestHandlerContext()));
        Assert.Throws<ExpiredTokenException>(() => new AdminNeededAttribute().Verify(SignedIn(new User { IsAdmin = true }, DateTime.UtcNow.AddMinutes(-1))));
        Assert.Throws<AdminRightsNeededException>(() => new AdminNeededAttribute().Verify(SignedIn(new User())));
        new AuthenticationNeededAttribute().Verify(SignedIn(new User()));

        // Without a session, every required permission is listed, joined with commas.
        var missing = Assert.Throws<UnauthorizedException>(() => new PermissionsNeededAttribute("a", "b", "c").Verify(new RequestHandlerContext()));
        Assert.Equal("Missing permissions: a, b, c", missing.Message);
        // The required permissions may be split between the user and the profile.
        new PermissionsNeededAttribute("a", "b").Verify(SignedIn(new User { Permissions = ["a"], Profile = new UserProfile { Permissions = ["b"] } }));
    }

    [Fact]
    public void AuthenticationNeeded_signs_an_expired_session_out()
    {
        var user = ServerFixture.CreateUser();
        using var database = new BaseDatabase();
        // The expired session is stored in the database so Verify has a row to mark as deleted.
        var session = new UserSession { IdUser = user.Id, Token = "t", ExpirationDate = DateTime.UtcNow.AddMinutes(-1) };
        database.UserSessions.Add(session);
        database.SaveChanges();
        var rhContext = new RequestHandlerContext { Database = database, UserSession = session };

        Assert.Throws<ExpiredTokenException>(() => new AuthenticationNeededAttribute().Verify(rhContext));

        // Verify clears the context's session and sets DeletedAt on the stored row, which a new
        // context then reads back.
        Assert.Null(rhContext.UserSession);
        using var check = new BaseDatabase();
        Assert.NotNull(check.UserSessions.Single(s => s.Id == session.Id).DeletedAt);
    }

    [Fact]
    public void Environment_prefers_dotenv_values_and_falls_back_to_the_defaults()
    {
        // The process variable says "process" while .env says otherwise, and the .env value wins.
        // The line is split only at its first '=', keeping "dot=env", and a line with no '=' is
        // skipped without error.
        System.Environment.SetEnvironmentVariable("FENREVIA_TEST_DOTENV", "process");
        var isLoaded = typeof(Environment).GetField("IsLoaded", BindingFlags.NonPublic | BindingFlags.Static)!;
        File.WriteAllText(".env", "FENREVIA_TEST_DOTENV=dot=env\nno separator here\n");
        try
        {
            // Resetting IsLoaded forces .env to be read again on the next Get.
            isLoaded.SetValue(null, false);
            Assert.Equal("dot=env", Environment.Get("FENREVIA_TEST_DOTENV"));
        }
        finally
        {
            File.Delete(".env");
        }

        Assert.Null(Environment.Get("FENREVIA_TEST_MISSING"));
        Assert.Equal("fallback", Environment.Get("FENREVIA_TEST_MISSING", "fallback"));
        Environment.Set("FENREVIA_TEST_EMPTY", "");
        // Get returns an empty string as set rather than falling back, but GetInt treats it like
        // unreadable text and returns the default 7.
        Assert.Equal("", Environment.Get("FENREVIA_TEST_EMPTY", "fallback"));
        Environment.Set("FENREVIA_TEST_NUMBER", "42");
        Environment.Set("FENREVIA_TEST_WORD", "many");
        Assert.Equal(42, Environment.GetInt("FENREVIA_TEST_NUMBER", 7));
        Assert.Equal(7, Environment.GetInt("FENREVIA_TEST_WORD", 7));
        Assert.Equal(7, Environment.GetInt("FENREVIA_TEST_EMPTY", 7));
        // GetDouble reads "42" as 42 and falls back for unreadable or missing values.
        Assert.Equal(42d, Environment.GetDouble("FENREVIA_TEST_NUMBER", 1.5));
        Assert.Equal(1.5, Environment.GetDouble("FENREVIA_TEST_WORD", 1.5));
        Assert.Equal(1.5, Environment.GetDouble("FENREVIA_TEST_MISSING", 1.5));
    }
}
