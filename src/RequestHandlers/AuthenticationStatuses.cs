/*
 * Result codes for authentication operations. Each enum uses -1 for Unknown and 0 for Success, and
 * any positive value names a specific failure, so success means comparing with zero.
 */
namespace FENREVIA.Framework.Backend.RequestHandlers;


public enum LogoutStatus
{
    Unknown = -1,
    Success = 0,
}

public enum CheckRecoveryKeyStatus
{
    Unknown = -1,
    Success = 0,
    InvalidKey = 1,
    KeyNotFound = 2,
    KeyExpired = 3,
}

public enum AuthenticateStatus
{
    Unknown = -1,
    Success = 0,
    InvalidToken = 1,
    ExpiredToken = 2,
    TokenNotFound = 3,
}

public enum ResetPasswordStatus
{
    Unknown = -1,
    Success = 0,
    InvalidKey = 1,
    KeyNotFound = 2,
    KeyExpired = 3,
    PasswordTooSimple = 4,
}

public enum LoginStatus
{
    Unknown = -1,
    Success = 0,
    InvalidCredentials = 1,
}
