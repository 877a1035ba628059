using FENREVIA.Framework.Backend.Exceptions;
using FENREVIA.Framework.Backend.Models;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;

namespace FENREVIA.Framework.Backend;

/// <summary>
/// Generates and validates JWT tokens.
/// </summary>
public static class TokenService
{
    private static JwtSecurityTokenHandler TokenHandler = new JwtSecurityTokenHandler();
    /// <summary>
    /// The secret is padded with underscores or cut so the key is always exactly 32 ASCII bytes
    /// (256 bits), the size HMAC-SHA256 signing expects; characters past the 32nd are ignored.
    /// Without JWT_SECRET, a random secret is made at start, so tokens last as long as the process.
    /// </summary>
    private static SecurityKey SecurityKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes((Environment.Get("JWT_SECRET") ?? Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))).PadRight(32, '_').Substring(0, 32)));
    /// <summary>
    /// Issuer and audience are not checked, so any token signed with this key and still within its
    /// lifetime passes signature validation.
    /// </summary>
    private static TokenValidationParameters ValidationParameters = new TokenValidationParameters()
    {
        IssuerSigningKey = SecurityKey,
        ValidateIssuer = false,
        ValidateAudience = false,
        ValidateLifetime = true
    };

    /// <summary>
    /// Generates a JWT token for an authenticated user.
    /// </summary>
    /// <param name="user">User object.</param>
    /// <param name="id">User session ID.</param>
    /// <param name="expires">Expire date.</param>
    public static JwtSecurityToken GenerateToken(User user, Guid id, DateTime? expires = null)
    {
        // The default lifetime is one year (31,536,000 seconds) in development and one hour (3,600
        // seconds) otherwise, unless the environment variable overrides it.
        int tokenDurationInSeconds = Environment.GetInt("JWT_DURATION_IN_SECONDS", Environment.IsDev() ? 365 * 24 * 60 * 60 : 1 * 60 * 60);
        var token = new SecurityTokenDescriptor()
        {
            Subject = new ClaimsIdentity(new[]
            {
                new Claim("id", id.ToString()),
                new Claim("userId", user.Id.ToString()),
                new Claim("userName", user.Username)
            }),
            Expires = expires ?? DateTime.UtcNow.AddSeconds(tokenDurationInSeconds),
            SigningCredentials = new SigningCredentials(SecurityKey, SecurityAlgorithms.HmacSha256)
        };

        // The same static handler and key serve both creation and validation, so tokens made here
        // validate in ValidateToken only while the secret is unchanged.
        return TokenHandler.CreateJwtSecurityToken(token);
    }

    /// <summary>
    /// Generates a JWT token for an authenticated user then converts it to a string.
    /// </summary>
    /// <param name="user">User object.</param>
    /// <param name="id">User session ID.</param>
    /// <param name="expires">Expire date.</param>
    public static string GenerateTokenString(User user, Guid id, DateTime? expires = null)
    {
        var token = GenerateToken(user, id, expires);

        return TokenHandler.WriteToken(token);
    }

    /// <summary>
    /// Validates a JWT token.
    /// </summary>
    /// <param name="token">The token string to validate.</param>
    /// <exception cref="ExpiredTokenException" />
    /// <exception cref="InvalidTokenException" />
    public static JwtSecurityToken ValidateToken(string token)
    {
        // Callers get ArgumentException for a blank token, not InvalidTokenException, because this
        // check sits outside the try block.
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new ArgumentException("Token is null or empty.");
        }

        SecurityToken validatedToken;
        try
        {
            // Lifetime checking is on, so an expired token normally surfaces as
            // SecurityTokenExpiredException; the explicit ValidTo check below is a second guard.
            TokenHandler.ValidateToken(token, ValidationParameters, out validatedToken);

            // Check if token is expired.
            if (validatedToken.ValidTo.ToUniversalTime() < DateTime.UtcNow)
            {
                throw new ExpiredTokenException("Token has expired.");
            }
        }
        catch (SecurityTokenExpiredException)
        {
            // Expired tokens map to their own exception so callers can tell them apart from
            // malformed or forged ones.
            throw new ExpiredTokenException("Token has expired.");
        }
        catch (SecurityTokenInvalidSignatureException)
        {
            throw new InvalidTokenException("Invalid token.");
        }
        catch (SecurityTokenException)
        {
            throw new InvalidTokenException("Invalid token.");
        }
        catch (ArgumentException)
        {
            // Malformed token strings can raise ArgumentException from the handler; they are
            // reported as invalid like any bad signature.
            throw new InvalidTokenException("Invalid token.");
        }
        
        // Check claims
        var jwtToken = TokenHandler.ReadJwtToken(token);

        // All three claims written by GenerateToken must be present; a validly signed token
        // lacking any of them is rejected.
        var hasRequiredClaims = jwtToken.Claims.Any(claim => claim.Type == "id") && jwtToken.Claims.Any(claim => claim.Type == "userId") && jwtToken.Claims.Any(claim => claim.Type == "userName");
        if (!hasRequiredClaims)
        {
            throw new InvalidTokenException("Invalid token.");
        }

        return jwtToken;
    }
}
