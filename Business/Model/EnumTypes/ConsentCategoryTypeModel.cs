/*
 * The only category an MHRClientConsentModel can hold: MyHealthRecord.
 */
namespace Toolbox.Mobile.Business.Model.EnumTypes
{
    public enum ConsentCategoryTypeModel
    {
        MyHealthRecord
    }
}
