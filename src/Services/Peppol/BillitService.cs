/*
 * Asks Billit whether a VAT or CBE number is a Peppol participant, escaping the number into the
 * URL path and sending the key as the ApiKey header.
 */
using System.Net.Http.Json;

namespace FENREVIA.Framework.Backend.Services.Peppol
{
    /// <summary>
    /// Calls the Billit API at BILLIT_API_URL, with the key from BILLIT_API_KEY.
    /// </summary>
    public static class BillitService
    {
        private static readonly HttpClient HttpClient = new();

        public static async Task<BillitPeppolParticipantInfo> GetPeppolParticipantInfo(string vatOrBce)
        {
            // TrimEnd avoids a double slash when the base address ends with "/".
            var baseUrl = Environment.Get("BILLIT_API_URL", "https://api.billit.be").TrimEnd('/');
            using var request = new HttpRequestMessage(HttpMethod.Get,
                $"{baseUrl}/v1/peppol/participantInformation/{Uri.EscapeDataString(vatOrBce)}");
            request.Headers.Add("ApiKey", Environment.Get("BILLIT_API_KEY", ""));

            using var response = await HttpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            // A non-success status throws HttpRequestException; a body of JSON null gives
            // Registered false.
            return await response.Content.ReadFromJsonAsync<BillitPeppolParticipantInfo>() ?? new BillitPeppolParticipantInfo();
        }
    }
}
