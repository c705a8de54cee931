using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Services
{
    /// <summary>
    /// One HTTP client for the program, sending through the system's proxy settings.
    /// </summary>
    public class ProxyInfoProvider : IProxyInfoProvider
    {
        private readonly HttpClient _httpClient = new();

        public HttpClient GetHttpClient() => _httpClient;
    }
}
