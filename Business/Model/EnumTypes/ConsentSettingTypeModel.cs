/*
 * The only setting a consent can have, kept in MHRClientConsentModel.ConsentSetting.
 */
namespace Toolbox.Mobile.Business.Model.EnumTypes
{
    public enum ConsentSettingTypeModel
    {
        AssessmentConsent
    }
}
