namespace Toolbox.Mobile.Business.Model
{
    public class ClientNoteModel
    {
        public string Id { get; set; }
        public string Note { get; set; }

        /// <summary>
        /// Came down from the server.
        /// </summary>
        public bool Downloaded { get; set; }
        public bool Uploaded { get; set; }
    }
}
