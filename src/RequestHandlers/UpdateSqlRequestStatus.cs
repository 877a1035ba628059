/*
 * With no explicit values, Success is 0 and Error is 1.
 */
namespace FENREVIA.Framework.Backend.RequestHandlers;

public enum UpdateSqlRequestStatus {
    Success,
    Error
}
