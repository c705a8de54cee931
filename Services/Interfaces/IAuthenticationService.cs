using Toolbox.Mobile.Services.Models.Authentication;

namespace Toolbox.Mobile.Services.Interfaces
{
    /// <summary>
    /// Signs in and re-authenticates with the sign-in service, through the web service handed in.
    /// </summary>
    public interface IAuthenticationService
    {
        Task<AuthenticationResult> Authenticate(IRestWebService restWebService, string deviceId, string deviceDescription, string operatingSystem, string authorisationBasicHeaderValue, string clientId, string clientSecret, string scope, string grantType, string appName, string deviceKey);

        Task<AuthenticationResult> Reauthenticate(IRestWebService restWebService, string deviceId, string deviceDescription, string operatingSystem, string deviceKey);
    }
}
