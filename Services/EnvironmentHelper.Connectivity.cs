namespace Toolbox.Mobile.Services
{
    public partial class EnvironmentHelper
    {
        public string HealthcheckUri => Url("api/health");

        public string AuthenticateServiceRestUrl => Url("auth/token");

        public string ReAuthenticateServiceRestUrl => Url("auth/reauthenticate");

        /// <summary>
        /// The host whose answer tells that the device reaches the internet.
        /// </summary>
        public string InternetCheckHost => _settingService.GetSetting<string>("InternetCheckHost", false, "https://www.google.com");
    }
}
