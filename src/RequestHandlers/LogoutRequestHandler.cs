/*
 * Ends the current session through the request context and reports Success; any exception from
 * Logout propagates instead.
 */
using FENREVIA.Framework.Backend.Services;

namespace FENREVIA.Framework.Backend.RequestHandlers;

public class LogoutRequestHandler : WebSocketRequestHandler<LogoutRequestDTO, LogoutResponseDTO>
{
    public override async Task<LogoutResponseDTO> HandleRequest(RequestHandlerContext rhContext, LogoutRequestDTO request)
    {
        AuthService.Logout(rhContext);
        return new() { Status = LogoutStatus.Success};
    }
}
