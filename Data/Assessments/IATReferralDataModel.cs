/*
 * Shapes one IAT referral as the referral repository stores it: a JSON document per referral
 * holding the referral's own fields, an embedded copy of its client, and its episode assessment
 * with answers, consents and support plan parts. ReferralsDataSerializerContext writes it with
 * reference preservation, so an object reached twice in the graph is written once and then linked
 * by reference. Nullable members such as Client, Assessment, FirstIntervention and Kpi stay null
 * when a stored file lacks them.
 */
using Toolbox.Mobile.Assessments.Model.Assessments;
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Model.Referrals;
using Toolbox.Mobile.Assessments.Model.SupportPlan;
using Toolbox.Mobile.Assessments.Model.SupportPlan.Review;

namespace Toolbox.Mobile.Data.Assessments
{
    /// <summary>
    /// An IAT referral as kept on the device, one file a referral, with its client and its
    /// assessment's answers; states and types by their descriptions.
    /// </summary>
    public class IATReferralDataModel
    {
        /// <summary>
        /// IATReferralDataRepository saves and looks up the referral under this value, so changing
        /// it on a saved referral and upserting writes a second file and leaves the first in place.
        /// </summary>
        public string Id { get; set; }
        public string ClientId { get; set; }
        public ClientDataModel? Client { get; set; }
        /// <summary>
        /// GetByStateAsync matches this with ordinal string equality, so a state that differs only
        /// in letter case does not match.
        /// </summary>
        public string State { get; set; }
        public string? Status { get; set; }
        public string? StatusReason { get; set; }
        public string StatusDescription { get; set; }
        public string StatusDescriptionOther { get; set; }
        public bool IsUnmatchedClient { get; set; }
        public bool IsAssessmentReadonly { get; set; }
        public bool IsDirty { get; set; }

        public string EpisodeId { get; set; }
        public EpisodeAssessmentDataModel? Assessment { get; set; }
        public string AssessmentType { get; set; }
        public string AssessmentSetting { get; set; }
        public bool CanConvertToComprehensiveAssessment { get; set; }
        public bool IsSelfReferral { get; set; }
        public string OutletId { get; set; }
        /// <summary>
        /// GetByOutletNameAsync filters on this name with ==, not on OutletId.
        /// </summary>
        public string OutletName { get; set; }
        public string? Priority { get; set; }
        public string? PriorityOriginal { get; set; }
        public string PriorityReason { get; set; }
        public string? EndOfLifePathway { get; set; }
        public string EndOfLifeDetails { get; set; }
        public string? EndOfLifeFormVerification { get; set; }
        public FirstInterventionModel? FirstIntervention { get; set; }
        public KpiModel? Kpi { get; set; }
        public DateTimeOffset? DueDate { get; set; }
        public DateTimeOffset? IssueDate { get; set; }
        public DateTimeOffset? AcceptanceDate { get; set; }
        public DateTimeOffset? SuccessfullyUploadedTime { get; set; }
    }

    /// <summary>
    /// A referral's assessment as kept on the device, with its answers.
    /// </summary>
    public class EpisodeAssessmentDataModel
    {
        public string Id { get; set; }
        public string ServerAssessmentId { get; set; }
        public List<AnswerModel>? Answers { get; set; }
        public string Status { get; set; }
        public string StatusReason { get; set; }
        public string StatusComments { get; set; }
        public string CompletionReason { get; set; }
        public string AssessmentType { get; set; }
        /// <summary>
        /// QuestionnaireUrl takes versions of this type and writes each with one decimal, so 3 and
        /// 3.04 both give the path segment "3.0".
        /// </summary>
        public double AssessmentVersionId { get; set; }
        public double AssessmentUIVersionId { get; set; }
        public bool IsCheckedOut { get; set; }
        public List<AssessmentConsentModel>? Consents { get; set; }
        public DateTimeOffset? TriageCompletionDate { get; set; }
        public string IATOutcome { get; set; }
        public string ExceptionalCircumstancesStage { get; set; }
        public string ReasonForSkippingAssessment { get; set; }
        public string ReasonForExceptionalCircumstancesDescription { get; set; }
        public string? EndOfLifePathway { get; set; }
        public string EndOfLifeDetails { get; set; }
        public string? EndOfLifeFormVerification { get; set; }
        public string? Priority { get; set; }
        public string PriorityReason { get; set; }
        public bool RCPPromptFlag { get; set; }
        public bool ATOngoingPromptFlag { get; set; }
        public bool ATShortTermPromptFlag { get; set; }
        public bool HMShortTermPromptFlag { get; set; }
        public SupportPlanModel? SupportPlan { get; set; }
        public SupportPlanSummaryModel? SupportPlanSummary { get; set; }
        public SupportPlanReviewModel? SupportPlanReview { get; set; }
    }
}
