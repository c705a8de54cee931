namespace Toolbox.Mobile.Services.Models.Connectivity
{
    /// <summary>
    /// The outcome of a re-authentication that the connectivity service made.
    /// </summary>
    public class ConnectivityAuthenticationResult
    {
        public bool CanAuthenticate { get; set; }

        /// <summary>
        /// False when the server revoked the device key.
        /// </summary>
        public bool TokenValid { get; set; }

        public string ErrorMessage { get; set; }
    }
}
