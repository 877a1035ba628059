/*
 * Result codes for recovery-key, user-save and error-event lookups: Unknown is -1, Success 0,
 * NotFound 1.
 */
namespace FENREVIA.Framework.Backend.RequestHandlers;


public enum SendRecoveryKeyStatus
{
    Unknown = -1,
    Success = 0,
}

public enum SaveUserStatus
{
    Unknown = -1,
    Success = 0,
}

public enum GetErrorMonitoringEventDetailsStatus
{
    Unknown = -1,
    Success = 0,
    NotFound = 1,
}
