using FENREVIA.Framework.Backend.Exceptions;
using FENREVIA.Framework.Backend.Services;

namespace FENREVIA.Framework.Backend.RequestHandlers;

public class ResetPasswordRequestHandler : WebSocketRequestHandler<ResetPasswordRequestDTO, ResetPasswordResponseDTO>
{
    /// <summary>
    /// The key is checked as CheckRecoveryKey does. On success the new password is stored hashed and
    /// the key is cleared, so that it works only once.
    /// </summary>
    public override async Task<ResetPasswordResponseDTO> HandleRequest(RequestHandlerContext rhContext, ResetPasswordRequestDTO requestDto)
    {
        try
        {
            var user = AuthService.GetUserByRecoveryKey(rhContext, requestDto.Key);
            user.Password = AuthService.EncryptPassword(requestDto.Password);
            user.RecoveryKey = null;
            user.RecoveryKeyExpiration = null;
            await rhContext.Database.SaveChangesAsync();
            return new()
            {
                Status = ResetPasswordStatus.Success
            };
        }

        // key control exceptions
        catch (InvalidRecoveryKeyException)
        {
            return new()
            {
                Status = ResetPasswordStatus.InvalidKey
            };
        } catch (RecoveryKeyNotFoundException)
        {
            return new()
            {
                Status = ResetPasswordStatus.KeyNotFound
            };
        } catch (ExpiredRecoveryKeyException)
        {
            return new()
            {
                Status = ResetPasswordStatus.KeyExpired
            };
        }

        // password control exception: EncryptPassword refuses an empty or whitespace password
        catch (ArgumentException)
        {
            return new()
            {
                Status = ResetPasswordStatus.PasswordTooSimple
            };
        }
    }
}
