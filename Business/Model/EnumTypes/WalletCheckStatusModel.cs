/*
 * Result of a wallet check; Unknown is zero, so it is the default.
 */
namespace Toolbox.Mobile.Business.Model.EnumTypes
{
    public enum WalletCheckStatusModel
    {
        Unknown,
        Passed
    }
}
