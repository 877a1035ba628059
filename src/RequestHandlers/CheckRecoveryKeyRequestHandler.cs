/*
 * Checks whether a recovery key is usable by looking up its user, and reports Success or the
 * specific key failure as a status.
 */
using FENREVIA.Framework.Backend.Exceptions;
using FENREVIA.Framework.Backend.Services;

namespace FENREVIA.Framework.Backend.RequestHandlers;

public class CheckRecoveryKeyRequestHandler : WebSocketRequestHandler<CheckRecoveryKeyRequestDTO, CheckRecoveryKeyResponseDTO>
{
    public override async Task<CheckRecoveryKeyResponseDTO> HandleRequest(RequestHandlerContext rhContext, CheckRecoveryKeyRequestDTO requestDto)
    {
        try
        {
            // The returned user is discarded; only whether the lookup throws matters here.
            AuthService.GetUserByRecoveryKey(rhContext, requestDto.Key);
            return new()
            {
                Status = CheckRecoveryKeyStatus.Success
            };
        }

        // key control exceptions
        catch (InvalidRecoveryKeyException)
        {
            // Any exception other than the three key exceptions propagates, so Unknown is never
            // returned from this method.
            return new()
            {
                Status = CheckRecoveryKeyStatus.InvalidKey
            };
        } catch (RecoveryKeyNotFoundException)
        {
            return new()
            {
                Status = CheckRecoveryKeyStatus.KeyNotFound
            };
        } catch (ExpiredRecoveryKeyException)
        {
            return new()
            {
                Status = CheckRecoveryKeyStatus.KeyExpired
            };
        }

    }
}
