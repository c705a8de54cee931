using Toolbox.Mobile.Services.Models.Attachments;

namespace Toolbox.Mobile.Services.Interfaces
{
    /// <summary>
    /// The attachments the server keeps for a client.
    /// </summary>
    public interface IAttachmentService
    {
        Task<List<AttachmentServiceModel>> GetClientAttachmentsForContactAsync(string clientId);
        Task<List<AttachmentServiceModel>> GetClientAttachmentsForEpisodeAsync(string clientId);
    }
}
