/*
 * The only consent status, New, kept in MHRClientConsentModel.Status.
 */
namespace Toolbox.Mobile.Business.Model.EnumTypes
{
    public enum ConsentStatusTypeModel
    {
        New
    }
}
