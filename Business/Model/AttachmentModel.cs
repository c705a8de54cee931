namespace Toolbox.Mobile.Business.Model
{
    public class AttachmentModel
    {
        public string Id { get; set; }
        public string FileType { get; set; }

        /// <summary>
        /// The local file name the attachment is kept under.
        /// </summary>
        public string FilePath { get; set; }
        public string AttachmentType { get; set; }
        public bool IsFromPortal { get; set; }
        public bool IsValidAttachment { get; set; }
    }
}
