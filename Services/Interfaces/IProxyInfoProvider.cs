namespace Toolbox.Mobile.Services.Interfaces
{
    /// <summary>
    /// Gives the HTTP client, set up for the device's proxy, that the program sends through.
    /// </summary>
    public interface IProxyInfoProvider
    {
        HttpClient GetHttpClient();
    }
}
