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

public class NoteDTO
{
    public string Text { get; set; } = "";
}

public class NoteResultDTO
{
    public string Text { get; set; } = "";
    public string[] Files { get; set; } = [];
    public string Database { get; set; } = "";
}

/// <summary>
/// An HTTP handler that answers what it got: the DTO, the files and the database it ran on.
/// </summary>
public class UploadNoteRequestHandler : HttpRequestHandler<NoteDTO, NoteResultDTO>
{
    public override Task<NoteResultDTO> HandleRequest(RequestHandlerContext rhContext, NoteDTO request, Dictionary<string, HttpMultipartParser.FilePart> files) =>
        Task.FromResult(new NoteResultDTO
        {
            Text = request.Text,
            Files = files.Values.Select(file => $"{file.Name}:{file.FileName}:{new StreamReader(file.Data).ReadToEnd()}").ToArray(),
            Database = rhContext.Database!.ExecuteScalar<string>("SELECT DATABASE()")
        });
}

/// <summary>
/// Writes its own plain-text response.
/// </summary>
public class DownloadNoteRequestHandler : RawHttpRequestHandler
{
    public override async Task HandleRequest(RequestHandlerContext rhContext, Dictionary<string, HttpMultipartParser.FilePart> files)
    {
        var response = rhContext.HttpContext!.Response;
        response.ContentType = "text/plain";
        await response.OutputStream.WriteAsync("raw note"u8.ToArray());
        response.Close();
    }
}
