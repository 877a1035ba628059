/*
 * Logs a user in by name and password and returns the new session's token and user.
 */
using FENREVIA.Framework.Backend.Services;

namespace FENREVIA.Framework.Backend.RequestHandlers;

public class LoginRequestHandler : WebSocketRequestHandler<LoginRequestDTO, LoginResponseDTO>
{
    public override async Task<LoginResponseDTO> HandleRequest(RequestHandlerContext rhContext, LoginRequestDTO requestDto)
    {
        try
        {
            var session = AuthService.Login(rhContext, requestDto.Username, requestDto.Password);
            return new LoginResponseDTO() { Status = LoginStatus.Success, Token = session.Token, User = session.User };
        }
        catch (Exception e)
        {
            // Every exception, whatever its cause, is written to the console and reported as
            // InvalidCredentials with an empty token and a null user.
            Console.WriteLine("[LoginRequestHandler] "+e.Message);
            return new LoginResponseDTO() { Status = LoginStatus.InvalidCredentials, Token = "", User = null};
        }
    }
}
