/*
 * Renders the pages sent by the client into a PDF and returns it inline as a base64 data URL. A
 * null or empty page list short-circuits with EmptyContent before any document is built; otherwise
 * the pages go through QuestDocument and GeneratePdf, and the bytes are encoded in full.
 */
using FENREVIA.Framework.Backend;
using LogiPrint.SDK.QuestDocument;
using QuestPDF.Fluent;
using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.RequestHandlers.Printing;

public class PrintQuestModelRequestDTO
{
    public QuestPageElement[] Pages { get; set; } = Array.Empty<QuestPageElement>();
}

public class PrintQuestModelResponseDTO
{
    public PrintQuestModelStatus Status { get; set; } = PrintQuestModelStatus.Unknown;

    public string PdfBase64Url { get; set; } = string.Empty;
}

public class PrintQuestModelRequestHandler : WebSocketRequestHandler<PrintQuestModelRequestDTO, PrintQuestModelResponseDTO>
{
    public override async Task<PrintQuestModelResponseDTO> HandleRequest(RequestHandlerContext rhContext, PrintQuestModelRequestDTO request)
    {
        if (request.Pages == null || request.Pages.Length == 0)
        {
            return new PrintQuestModelResponseDTO
            {
                Status = PrintQuestModelStatus.EmptyContent,
                PdfBase64Url = string.Empty
            };
        }

        QuestDocument doc = QuestDocument.Create(request.Pages);

        byte[] pdfBytes = doc.GeneratePdf();

        string pdfBase64 = Convert.ToBase64String(pdfBytes);

        // The prefix makes the string usable directly as a link or embed source; the whole PDF
        // travels inside this one string.
        string pdfBase64Url = $"data:application/pdf;base64,{pdfBase64}";

        return new PrintQuestModelResponseDTO
        {
            Status = PrintQuestModelStatus.Success,
            PdfBase64Url = pdfBase64Url
        };
    }
}
