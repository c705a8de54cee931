/*
 * Wraps the server's clients API. Each public method builds a path under the clients URL, escaping
 * the caller's values, and passes it to SendAsync, which sends an authenticated request and
 * decodes the JSON with ClientsSerializerContext. Reads use GET, registration, wallet checks and
 * creating verification codes use POST, and updating details PUTs the client to its own id. Errors
 * from the web service are not caught here, so they reach the caller.
 */
using System.Globalization;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Services.Models.Clients;
using Toolbox.Mobile.Services.Models.VerificationCodes;
using Toolbox.Mobile.Services.Models.WalletCheck;

namespace Toolbox.Mobile.Services
{
    public class ClientService : IClientService
    {
        private readonly IRestWebService _restWebService;
        private readonly EnvironmentHelper _environmentHelper;

        public ClientService(IRestWebService restWebService, EnvironmentHelper environmentHelper)
        {
            _restWebService = restWebService;
            _environmentHelper = environmentHelper;
        }

        public Task<AgedCareClientServiceModel> GetClientAsync(string acgId) =>
            SendAsync<AgedCareClientServiceModel>($"agedcareid/{Uri.EscapeDataString(acgId)}");

        /// <summary>
        /// The escaped id alone forms the path, so the URL is the clients URL, a slash and the id.
        /// </summary>
        public Task<AgedCareClientServiceModel> GetClientByClientIdAsync(string clientId) =>
            SendAsync<AgedCareClientServiceModel>(Uri.EscapeDataString(clientId));

        public Task<AgedCareClientServiceModel> SearchClientDetailAsync(string id) =>
            SendAsync<AgedCareClientServiceModel>($"search/{Uri.EscapeDataString(id)}");

        /// <summary>
        /// The query string is appended as given, so it must carry its own leading "?" and
        /// escaping; "?name=Lee" gives a URL ending in /search?name=Lee.
        /// </summary>
        public Task<List<AgedCareClientServiceModel>> SearchClientsAsync(string queryString) =>
            SendAsync<List<AgedCareClientServiceModel>>($"search{queryString}");

        /// <summary>
        /// Null names are sent as empty values; a birth date is written as yyyy-MM-dd in its own
        /// offset, e.g. 1940-03-07, and the parameter is left out when there is no date.
        /// </summary>
        public Task<List<AgedCareClientServiceModel>> FindDuplicatesAsync(string firstName, string lastName, DateTimeOffset? birthDate) =>
            SendAsync<List<AgedCareClientServiceModel>>($"duplicates?firstName={Uri.EscapeDataString(firstName ?? "")}&lastName={Uri.EscapeDataString(lastName ?? "")}"
                                                        + (birthDate.HasValue ? $"&birthDate={birthDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}" : ""));

        /// <summary>
        /// The empty path posts to the clients URL itself, because SendAsync trims the trailing
        /// slash.
        /// </summary>
        public Task<RegisterClientResultServiceModel> RegisterClientAsync(AgedCareClientServiceModel client) =>
            SendAsync<RegisterClientResultServiceModel>("", client, HttpMethod.Post);

        /// <summary>
        /// True when the PUT returns a non-null client; the body returned is dropped.
        /// </summary>
        public async Task<bool> UpdateClientDetailsAsync(AgedCareClientServiceModel client) =>
            await SendAsync<AgedCareClientServiceModel>(Uri.EscapeDataString(client.ClientId), client, HttpMethod.Put) is not null;

        public Task<ClientWalletCheckResultServiceModel> SubmitWalletCheckAsync(ClientWalletCheckServiceModel walletCheck) =>
            SendAsync<ClientWalletCheckResultServiceModel>($"{Uri.EscapeDataString(walletCheck.ClientId)}/walletcheck", walletCheck, HttpMethod.Post);

        /// <summary>
        /// A POST with no request body.
        /// </summary>
        public Task<GenerateVerificationCodeServiceModel> GenerateVerificationCodeAsync(string clientId) =>
            SendAsync<GenerateVerificationCodeServiceModel>($"{Uri.EscapeDataString(clientId)}/verificationcodes", null, HttpMethod.Post);

        public Task<ValidateVerificationCodeServiceModel> ValidateVerificationCodeAsync(string clientId, string code) =>
            SendAsync<ValidateVerificationCodeServiceModel>($"{Uri.EscapeDataString(clientId)}/verificationcodes/{Uri.EscapeDataString(code)}");

        public Task<List<ClientNoteServiceModel>> GetClientNotesAsync(string clientId) =>
            SendAsync<List<ClientNoteServiceModel>>($"{Uri.EscapeDataString(clientId)}/notes");

        /// <summary>
        /// Sends to the clients URL followed by <paramref name="path"/>; a GET when no method is given.
        /// </summary>
        private Task<T> SendAsync<T>(string path, object request = null, HttpMethod method = null) where T : class =>
            _restWebService.GetDataAuthenticatedAsync<T>(ClientsSerializerContext.Default,
                                                         new Uri($"{_environmentHelper.ClientsUrl}/{path}".TrimEnd('/')),
                                                         request, method ?? HttpMethod.Get);
    }
}
