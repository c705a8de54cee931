/*
 * One attachment from a client's attachment list, by id, name and types.
 */
namespace Toolbox.Mobile.Services.Models.Attachments
{
    public class AttachmentServiceModel
    {
        public string Id { get; set; }
        public string FileName { get; set; }
        public string FileType { get; set; }
        public string AttachmentType { get; set; }
    }
}
