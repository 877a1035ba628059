/*
 * Outcome codes for the generic get, get-all, save, archive and delete handlers. Each enum uses -1
 * for Unknown and 0 for Success, and NotFound, where present, is 1.
 */
namespace FENREVIA.Framework.Backend.RequestHandlers.Generic;

public enum GenericGetStatus
{
    Unknown = -1,
    Success = 0,
    NotFound = 1,
}

public enum GenericGetAllStatus
{
    Unknown = -1,
    Success = 0,
}

public enum GenericGetAllArchivableStatus
{
    Unknown = -1,
    Success = 0,
}

public enum GenericSaveStatus
{
    Unknown = -1,
    Success = 0,
    NotFound = 1,
}

public enum GenericArchiveStatus
{
    Unknown = -1,
    Success = 0,
    NotFound = 1,
}

public enum GenericDeleteStatus
{
    Unknown = -1,
    Success = 0,
    NotFound = 1,
}
