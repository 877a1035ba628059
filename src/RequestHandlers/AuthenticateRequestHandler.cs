/*
 * Turns a token-based authentication attempt into a status code plus the session's user, mapping
 * each expected token failure to its own status instead of letting it escape.
 */
using FENREVIA.Framework.Backend.Exceptions;
using FENREVIA.Framework.Backend.Services;

namespace FENREVIA.Framework.Backend.RequestHandlers;

public class AuthenticateRequestHandler : WebSocketRequestHandler<AuthenticateRequestDTO, AuthenticateResponseDTO>
{
    public override async Task<AuthenticateResponseDTO> HandleRequest(RequestHandlerContext rhContext, AuthenticateRequestDTO requestDto)
    {
        // Every path that returns sets status, so Unknown is only an initial value; exceptions
        // other than the four caught ones propagate to the caller.
        AuthenticateStatus status = AuthenticateStatus.Unknown;
        FENREVIA.Framework.Backend.Models.User? user = null;
        try
        {
            var session = AuthService.Authenticate(rhContext, requestDto.Token);
            status = AuthenticateStatus.Success;
            // User is filled only on success, so every failure status comes back with a null user.
            user = session.User;
        }
        // user control exceptions
        catch (ExpiredTokenException)
        {
            status = AuthenticateStatus.ExpiredToken;
        }
        catch (ArgumentException)
        {
            status = AuthenticateStatus.InvalidToken;
        }
        // service control exceptions
        catch (InvalidTokenException)
        {
            status = AuthenticateStatus.InvalidToken;
        } catch (TokenNotFoundException)
        {
            status = AuthenticateStatus.TokenNotFound;
        }


        return new AuthenticateResponseDTO()
        {
            Status = status,
            User = user
        }; 
    }
}
