namespace Toolbox.Mobile.Business.Model
{
    /// <summary>
    /// An identity document sighted for the client.
    /// </summary>
    public class WalletCheckModel
    {
        public string DocumentSubType { get; set; }
    }
}
