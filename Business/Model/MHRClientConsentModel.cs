/*
 * Describes one consent decision, with enum-typed category, setting, decision, status and source,
 * a nullable denial reason, the name of whoever made the decision, free comments and an IsLoading
 * flag. MHRClientConsentDataModel keeps the same fields, with each enum held as text.
 */
using Toolbox.Mobile.Business.Model.EnumTypes;

namespace Toolbox.Mobile.Business.Model
{
    /// <summary>
    /// The client's My Health Record consent.
    /// </summary>
    public class MHRClientConsentModel
    {
        public bool IsLoading { get; set; }
        public string EntityID { get; set; }
        public ConsentCategoryTypeModel Category { get; set; }
        public ConsentSettingTypeModel ConsentSetting { get; set; }
        public ConsentDenialReasonTypeModel? ConsentDenialReason { get; set; }
        public ConsentDecisionTypeModel Decision { get; set; }
        public ConsentStatusTypeModel Status { get; set; }
        public ConsentObtainedFromTypeModel ConsentObtainedFrom { get; set; }
        public string DecisionProviderFirstName { get; set; }
        public string DecisionProviderLastName { get; set; }
        public string Comments { get; set; }
    }
}
