using Toolbox.Mobile.Services.Models.Connectivity;

namespace Toolbox.Mobile.Services.Interfaces
{
    /// <summary>
    /// Keeps the connectivity state up to date and tells when a part of it changes.
    /// </summary>
    public interface IConnectivityService : IConnectivityState
    {
        event EventHandler? OnlineChanged;
        event EventHandler? InternetChanged;
        event EventHandler? HeathAccessChanged;
        event EventHandler? AuthenticateChanged;

        Task<bool> PerformHealthCheckNow();
        Task<ConnectivityAuthenticationResult> PerformReAuthenticateNow();
    }
}
