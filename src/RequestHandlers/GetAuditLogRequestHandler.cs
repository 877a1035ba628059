using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;
using FENREVIA.Framework.Backend.RequestHandlers.Generic;

namespace FENREVIA.Framework.Backend.RequestHandlers;

/// <summary>
/// Handles requests to retrieve a specific AuditLog entry by its ID.
/// </summary>
[AuthenticationNeeded]
public class GetAuditLogRequestHandler : GenericGetRequestHandler<AuditLog>
{
}
