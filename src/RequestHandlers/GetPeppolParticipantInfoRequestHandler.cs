/*
 * Serves a Peppol participant lookup as a WebSocket request: the client's VAT or BCE string goes
 * unchanged to BillitService.GetPeppolParticipantInfo, and its result is returned as the response.
 */
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.Services.Peppol;
using LogiPrint.SDK;

namespace FENREVIA.Framework.Backend.RequestHandlers
{
	public class GetPeppolParticipantInfoRequestDTO
	{
		public string VatOrBce { get; set; } = "";
	}

	public class GetPeppolParticipantInfoRequestHandler : WebSocketRequestHandler<GetPeppolParticipantInfoRequestDTO, BillitPeppolParticipantInfo>
	{
		public override async Task<BillitPeppolParticipantInfo> HandleRequest(RequestHandlerContext rhContext, GetPeppolParticipantInfoRequestDTO requestDto)
		{
			return await BillitService.GetPeppolParticipantInfo(requestDto.VatOrBce);
		}
	}
}
