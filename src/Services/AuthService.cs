using System.Security.Claims;
using System.Text;
using FENREVIA.Framework.Backend.Exceptions;
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers;
using Microsoft.EntityFrameworkCore;


namespace FENREVIA.Framework.Backend.Services;

/// <summary>
/// Auth service class. Contains all auth-related functions.
/// </summary>
public static class AuthService
{
    /// <summary>
    /// Hashes a password using SHA256
    /// </summary>
    /// <param name="password">Unencrypted password string</param>
    /// <returns>Hashed password string</returns>
    public static string EncryptPassword(string password)
    {
        // The salt comes from the PASSWORD_SALT environment variable, with a built-in fallback
        // when it is unset. Changing it makes every stored hash stop matching, so existing users
        // can no longer log in.
        var PASSWORD_SALT = Environment.Get("PASSWORD_SALT", "DefaultPasswordSalt");

        if (string.IsNullOrWhiteSpace(password))
        {
            throw new ArgumentException("Password is null or empty.");
        }

        // The hash input is password, "_" and salt. For example, "abc" with salt "S" hashes
        // "abc_S". The result is the base64 of a 32-byte digest, 44 characters long.
        var passwordWithSalt = password + "_" + PASSWORD_SALT;
        var bytes = System.Text.Encoding.UTF8.GetBytes(passwordWithSalt);

        // SHA256 hash
        var hash = System.Security.Cryptography.SHA256.HashData(bytes);

        // Returns hashed password in base64
        return Convert.ToBase64String(hash);
    }

    /// <summary>
    /// Logins using existing credentials and creates a new UserSession
    /// </summary>
    /// <param name="rhContext">Current RequestHandlerContext</param>
    /// <param name="username">Username</param>
    /// <param name="password">Unencrypted password</param>
    /// <returns></returns>
    public static UserSession Login(
        RequestHandlerContext rhContext,
        string username,
        string password)
    {
        // Blank input raises the same exception and message as a failed match, so the caller sees
        // both cases identically.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            throw new BadCredentialsException("Invalid username/email or password.");
        }

        // The lookup compares hashes inside the query, so this must produce exactly the form
        // stored for the user.
        var encryptedPassword = EncryptPassword(password);

        // The username argument matches either Username or Email. Profile is included because
        // UpdateRequestHandlerContext and HasPermission read its permissions.
        var user =
            rhContext.Database.Users.Include(user => user.Profile).FirstOrDefault(
                user => (user.Username == username || user.Email == username) && user.Password == encryptedPassword);

        if (user == null)
        {
            throw new BadCredentialsException("Invalid username/email or password.");
        }

        // The LastLogin change and the new session are persisted together by the single
        // SaveChanges below.
        user.LastLogin = DateTime.UtcNow;
        rhContext.Database.Users.Update(user);

        // Create JWT
        var tokenId = Guid.NewGuid();
        // GetUserSession finds the session by matching the token's "id" claim against this Id, so
        // the token must be generated with this same tokenId.
        var token = TokenService.GenerateTokenString(user, tokenId);

        var session = new UserSession
        {
            Id = tokenId,
            User = user,
            Token = token,
        };

        rhContext.Database.UserSessions.Add(session);
        rhContext.Database.SaveChanges();

        // Renews request handler context
        UpdateRequestHandlerContext(rhContext, session);

        return session;
    }

    /// <summary>
    /// Returns current UserSession (user session) based on a JWT string 
    /// </summary>
    /// <param name="rhContext">Current RequestHandlerContext</param>
    /// <param name="token">JWT string</param>
    /// <returns>Current UserSession (user session)</returns>
    public static UserSession GetUserSession(
        RequestHandlerContext rhContext,
        string token)
    {
        var jwt = TokenService.ValidateToken(token);
        // First throws if the token has no "id" claim. The match below is on the string form of
        // the session Id, so the claim must carry it in that format.
        var tokenId = jwt.Claims.First(claim => claim.Type == "id").Value;

        // Sessions marked deleted are filtered out and no longer authenticate.
        var userSession = rhContext.Database.UserSessions
            .Include(session => session.User)
                .ThenInclude(user => user.Profile)
            .NotDeleted()
            .FirstOrDefault(session => session.Id.ToString() == tokenId)
            ;

        if (userSession == null)
        {
            throw new TokenNotFoundException("Token not found.");
        }

        return userSession;
    }

    /// <summary>
    /// Returns user session. before it, updates request handler context
    /// based on the UserSession
    /// </summary>
    /// <param name="rhContext">Current RequestHandlerContext</param>
    /// <param name="token">JWT string</param>
    /// <returns>Current UserSession (user session)</returns>
    public static UserSession Authenticate(
        RequestHandlerContext rhContext,
        string token)
    {
        var userSession = GetUserSession(rhContext, token);
        UpdateRequestHandlerContext(rhContext, userSession);

        return userSession;
    }


    /// <summary>
    /// Keeps current UserSession alive
    ///
    /// When <see cref="AuthService.KeepAlive(RequestHandlerContext)"/> is called,
    /// the expiration date is moved to now plus the configured JWT duration
    /// </summary>
    /// <param name="rhContext">Current RequestHandlerContext</param>
    /// <returns>No return</returns>
    public static async Task KeepAlive(RequestHandlerContext rhContext)
    {
        // Any failure while extending the expiry is swallowed, so KeepAlive never throws to its
        // caller.
        try
        {
            var session = rhContext.UserSession;
            if (session != null)
            {
                // The default is 31536000 seconds (365 days) in dev, otherwise 3600 seconds (1
                // hour), unless JWT_DURATION_IN_SECONDS is set.
                var jwtSeconds = Environment.GetInt("JWT_DURATION_IN_SECONDS", Environment.IsDev() ? 31536000 : 3600);
                session.ExpirationDate = DateTime.UtcNow.AddSeconds(jwtSeconds);
                rhContext.Database.UserSessions.Update(session);
                await rhContext.Database.SaveChangesAsync();
            }
        }
        catch {}
    }

    /// <summary>
    /// Ends an user session (makes logout)
    /// </summary>
    /// <param name="rhContext">Current RequestHandlerContext</param>
    /// <returns>No return</returns>
    public static void Logout(RequestHandlerContext rhContext)
    {
        var session = rhContext.UserSession;
        if (session != null)
        {
            rhContext.Database.UserSessions.Remove(session);
            rhContext.Database.SaveChanges();

            // The context is cleared only after the save. If SaveChanges throws, the context keeps
            // the session.
            rhContext.UserSession = null;
        }
    }

    /// <summary>
    /// Updates a RequestHandlerContext, based on a UserSession
    /// </summary>
    /// <param name="rhContext"></param>
    /// <param name="userSession"></param>
    /// <returns></returns>
    public static void UpdateRequestHandlerContext(
        RequestHandlerContext rhContext,
        UserSession userSession)
    {
        // Null lists become empty ones. Profile permissions appear only if Profile was loaded,
        // which Login and GetUserSession both include.
        userSession.UserPermissions = userSession.User?.Permissions ?? [];
        userSession.ProfilePermissions = userSession.User?.Profile?.Permissions ?? [];

        rhContext.UserSessionId = userSession.Id;
        rhContext.UserSession = userSession;
    }

    /// <summary>
    /// Returns whether current user session has the specified permission
    /// </summary>
    /// <param name="rhContext">Current RequestHandlerContext</param>
    /// <param name="permission">Permission string</param>
    /// <returns>True or False</returns>
    public static bool HasPermission(RequestHandlerContext rhContext, string permission)
    {
        var user = rhContext.UserSession?.User;
        if (user == null) return false;

        // An admin flag on either the user or the profile grants every permission. Otherwise the
        // permission must be in the user's own list or the profile's list.
        return
            user.IsAdmin ||
            (user.Profile?.IsAdmin ?? false) ||
            (user.Permissions?.Contains(permission) ?? false) ||
            (user.Profile?.Permissions?.Contains(permission) ?? false);
    }

    /// <summary>
    /// Gets User model by a recovery key
    /// </summary>
    /// <param name="rhContext">Current RequestHandlerContext</param>
    /// <param name="key">Recovery key string</param>
    /// <returns>User model object</returns>
    /// <exception cref="InvalidRecoveryKeyException">Throws exception if the recovery key is not valid Guid</exception>
    /// <exception cref="RecoveryKeyNotFoundException">Throws exception if no user was found with the recovery key</exception>
    /// <exception cref="ExpiredRecoveryKeyException">Throw exception if the recovery key is expired</exception>
    public static User GetUserByRecoveryKey(RequestHandlerContext rhContext, string key)
    {
        // Keys that are not Guids are rejected before any database query.
        var isValidGuid = Guid.TryParse(key, out var parsedKey);
        if (!isValidGuid)
        {
            throw new InvalidRecoveryKeyException("Invalid recovery key");
        }

        var user = rhContext.Database.Users.FirstOrDefault(u => u.RecoveryKey == parsedKey);
        if (user == null)
        {
            throw new RecoveryKeyNotFoundException("Recovery key not found");
        }

        // Expiry is checked only after the key is found, so unknown and expired keys raise
        // different exceptions.
        if (user.RecoveryKeyExpiration < DateTime.UtcNow)
        {
            throw new ExpiredRecoveryKeyException("Recovery key expired");
        }

        return user;
    }
}
