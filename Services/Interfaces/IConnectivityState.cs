namespace Toolbox.Mobile.Services.Interfaces
{
    /// <summary>
    /// Whether the device is online, reaches the internet and the server's health check, and can
    /// still sign in. The connectivity service keeps it; the rest of the program reads it.
    /// </summary>
    public interface IConnectivityState
    {
        bool IsOnline { get; set; }
        bool HasInternet { get; set; }
        bool HasHealthAccess { get; set; }
        bool HasAuthentication { get; set; }
    }
}
