using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Services
{
    /// <summary>
    /// The program's one connectivity state, shared by every service that reads or keeps it.
    /// </summary>
    public class ConnectivityState : IConnectivityState
    {
        public bool IsOnline { get; set; }
        public bool HasInternet { get; set; }
        public bool HasHealthAccess { get; set; }
        public bool HasAuthentication { get; set; }
    }
}
