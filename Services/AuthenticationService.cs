/*
 * Requests tokens from the sign-in service in two ways: a first sign-in that sends basic
 * credentials plus client and device details, and a re-authentication that sends only the device
 * details and key. Both post a URL-encoded form through RequestTokens, which on success writes the
 * access token, its expiry, the user request token and the device key into the settings. A refusal
 * comes back as a result rather than an exception, so callers handle both a result and thrown
 * server or connection errors.
 */
using Toolbox.Mobile.Services.Exceptions;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Services.Models.Authentication;

namespace Toolbox.Mobile.Services
{
    /// <summary>
    /// Posts to the sign-in service's endpoints and keeps the tokens it issues in the settings.
    /// </summary>
    public class AuthenticationService : IAuthenticationService
    {
        /// <summary>
        /// The error the sign-in service gives for a revoked or unknown device key.
        /// </summary>
        private const string InvalidDeviceKeyError = "invalid_device_key";

        private readonly ISettingService _settingService;
        private readonly EnvironmentHelper _environmentHelper;

        public AuthenticationService(ISettingService settingService, EnvironmentHelper environmentHelper)
        {
            _settingService = settingService;
            _environmentHelper = environmentHelper;
        }

        public Task<AuthenticationResult> Authenticate(IRestWebService restWebService, string deviceId, string deviceDescription, string operatingSystem, string authorisationBasicHeaderValue, string clientId, string clientSecret, string scope, string grantType, string appName, string deviceKey)
            => RequestTokens(restWebService, _environmentHelper.AuthenticateServiceRestUrl,
                [new("Authorization", $"Basic {authorisationBasicHeaderValue}")],
                new()
                {
                    ["grant_type"] = grantType,
                    ["client_id"] = clientId,
                    ["client_secret"] = clientSecret,
                    ["scope"] = scope,
                    ["app_name"] = appName,
                    ["device_id"] = deviceId,
                    ["device_description"] = deviceDescription,
                    ["operating_system"] = operatingSystem,
                    ["device_key"] = deviceKey
                });

        public Task<AuthenticationResult> Reauthenticate(IRestWebService restWebService, string deviceId, string deviceDescription, string operatingSystem, string deviceKey)
            => RequestTokens(restWebService, _environmentHelper.ReAuthenticateServiceRestUrl, [],
                new()
                {
                    ["device_id"] = deviceId,
                    ["device_description"] = deviceDescription,
                    ["operating_system"] = operatingSystem,
                    ["device_key"] = deviceKey
                });

        /// <summary>
        /// A refusal comes back as not successful with the web service's error, which carries the
        /// server's status and body. A server fault or no connection is thrown.
        /// </summary>
        private async Task<AuthenticationResult> RequestTokens(IRestWebService restWebService, string url, List<KeyValuePair<string, string>> headers, Dictionary<string, string> form)
        {
            AuthenticationResponse response;
            try
            {
                // ConfigureAwait(false) lets the rest of the method, the settings writes included,
                // run off the caller's synchronization context.
                response = await restWebService.GetDataAsync<AuthenticationResponse>(AuthenticationSerializerContext.Default, new Uri(url), headers, new FormUrlEncodedContent(form), HttpMethod.Post).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not InternalServerException and not NotConnectedException)
            {
                // The device key counts as invalid when "invalid_device_key" appears anywhere in
                // the message text.
                return new AuthenticationResult { Error = ex.Message, IsInvalid = ex.Message.Contains(InvalidDeviceKeyError) };
            }

            _settingService.AccessToken = response.AccessToken;
            // The expiry is local time counted from when the response is handled: an ExpiresIn of
            // 3600 handled at 10:00 gives 11:00.
            _settingService.AccessTokenExpiry = DateTime.Now.AddSeconds(response.ExpiresIn);
            _settingService.RequestUserToken = response.RequestUserToken;
            // The key the server returns replaces the stored device key.
            _settingService.DeviceKey = response.DeviceKey;
            return new AuthenticationResult { Success = true };
        }
    }
}
