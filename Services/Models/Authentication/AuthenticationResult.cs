namespace Toolbox.Mobile.Services.Models.Authentication
{
    /// <summary>
    /// The outcome of a sign-in or re-authentication.
    /// </summary>
    public class AuthenticationResult
    {
        public bool Success { get; set; }

        /// <summary>
        /// The server's error when it refused.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// True when the server refused the device key (revoked or unknown).
        /// </summary>
        public bool IsInvalid { get; set; }
    }
}
