/*
 * Carries the values for one audit entry, where Action and EntityType must be set in the
 * initializer and Success defaults to true.
 */
namespace FENREVIA.Framework.Backend.Services;

public class AuditLogWriteOptions
{
    public required string Action { get; set; }
    public required string EntityType { get; set; }
    public string EntityId { get; set; }
    public string Message { get; set; }
    public string RequestHandler { get; set; }
    public object Metadata { get; set; }
    public bool Success { get; set; } = true;
}
