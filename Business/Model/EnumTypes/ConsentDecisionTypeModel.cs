/*
 * The Yes or No answer kept in MHRClientConsentModel.Decision.
 */
namespace Toolbox.Mobile.Business.Model.EnumTypes
{
    public enum ConsentDecisionTypeModel
    {
        Yes,
        No
    }
}
