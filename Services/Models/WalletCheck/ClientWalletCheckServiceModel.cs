namespace Toolbox.Mobile.Services.Models.WalletCheck
{
    /// <summary>
    /// The identity documents sighted for a client, and the check's status.
    /// </summary>
    public class ClientWalletCheckServiceModel
    {
        public string ClientId { get; set; }
        public string Status { get; set; }
        public List<WalletCheckServiceModel>? WalletChecks { get; set; }
    }

    public class WalletCheckServiceModel
    {
        public string DocumentSubType { get; set; }
    }

    public class ClientWalletCheckResultServiceModel
    {
        public bool IsSuccess { get; set; }
    }
}
