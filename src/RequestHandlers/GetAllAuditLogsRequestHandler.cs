using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;
using FENREVIA.Framework.Backend.RequestHandlers.Generic;

namespace FENREVIA.Framework.Backend.RequestHandlers;

/// <summary>
/// Handles requests to retrieve all AuditLog entries.
/// </summary>
[AuthenticationNeeded]
public class GetAllAuditLogsRequestHandler : GenericGetAllRequestHandler<AuditLog>
{
}
