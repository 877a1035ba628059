using FENREVIA.Framework.Backend.RequestHandlers;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;
using FENREVIA.Framework.Backend.RequestHandlers.Generic;

namespace FENREVIA.Framework.Backend.Tests;

public class EmptyDTO
{
}

/// <summary>
/// Needs two permissions, from the user or from the profile.
/// </summary>
[PermissionsNeeded("documents.read", "documents.write")]
public class EditDocumentsRequestHandler : WebSocketRequestHandler<EmptyDTO, EmptyDTO>
{
    public override Task<EmptyDTO> HandleRequest(RequestHandlerContext rhContext, EmptyDTO request) => Task.FromResult(new EmptyDTO());
}

public class ArchiveDocumentsRequestHandler : GenericArchiveRequestHandler<Document>
{
}

public class GetAllDocumentsRequestHandler : GenericGetAllArchivableRequestHandler<Document>
{
}

public class UpdateDocumentsSqlRequestHandler : UpdateSqlRequestHandler<Document>
{
}

public class FailRequestDTO
{
    public string Code { get; set; } = "";
}

/// <summary>
/// Always throws, with a message made from the request.
/// </summary>
public class FailRequestHandler : WebSocketRequestHandler<FailRequestDTO, EmptyDTO>
{
    public override Task<EmptyDTO> HandleRequest(RequestHandlerContext rhContext, FailRequestDTO request) =>
        throw new InvalidOperationException("Failure " + request.Code);
}
