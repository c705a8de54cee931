/*
 * Fetches a client's contact or episode attachments with an authenticated GET under the clients
 * URL, decoded with ClientsSerializerContext.
 */
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Services.Models.Attachments;
using Toolbox.Mobile.Services.Models.Clients;

namespace Toolbox.Mobile.Services
{
    public class AttachmentService : IAttachmentService
    {
        private readonly IRestWebService _restWebService;
        private readonly EnvironmentHelper _environmentHelper;

        public AttachmentService(IRestWebService restWebService, EnvironmentHelper environmentHelper)
        {
            _restWebService = restWebService;
            _environmentHelper = environmentHelper;
        }

        public Task<List<AttachmentServiceModel>> GetClientAttachmentsForContactAsync(string clientId) => GetAsync(clientId, "contact");

        public Task<List<AttachmentServiceModel>> GetClientAttachmentsForEpisodeAsync(string clientId) => GetAsync(clientId, "episode");

        /// <summary>
        /// The client id is escaped so that it stays one path segment, e.g. "a/b" becomes "a%2Fb";
        /// for id 42 and kind "episode" the URL ends in /42/attachments/episode.
        /// </summary>
        private Task<List<AttachmentServiceModel>> GetAsync(string clientId, string kind) =>
            _restWebService.GetDataAuthenticatedAsync<List<AttachmentServiceModel>>(ClientsSerializerContext.Default,
                                                                                    new Uri($"{_environmentHelper.ClientsUrl}/{Uri.EscapeDataString(clientId)}/attachments/{kind}"),
                                                                                    null, HttpMethod.Get);
    }
}
