/*
 * The only denial reason; MHRClientConsentModel keeps it nullable, so none may be set.
 */
namespace Toolbox.Mobile.Business.Model.EnumTypes
{
    public enum ConsentDenialReasonTypeModel
    {
        ClientDeclined
    }
}
