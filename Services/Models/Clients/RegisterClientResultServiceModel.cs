namespace Toolbox.Mobile.Services.Models.Clients
{
    public class RegisterClientResultServiceModel
    {
        public string ClientId { get; set; }
        public string AgedCareID { get; set; }

        /// <summary>
        /// The server could not register the client this time; send it again.
        /// </summary>
        public bool IsRetryRequired { get; set; }
    }
}
