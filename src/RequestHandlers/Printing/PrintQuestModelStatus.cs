/*
 * Error is -2, Unknown -1, Success 0 and EmptyContent 1.
 */
namespace FENREVIA.Framework.Backend.RequestHandlers.Printing;

public enum PrintQuestModelStatus
{
    Error = -2,
    Unknown = -1,
    Success = 0,
    EmptyContent = 1,
}
