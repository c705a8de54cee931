using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Model.SupportPlan;
using Toolbox.Mobile.Services.Models.Clients;

namespace Toolbox.Mobile.Services.Models.Assessments
{
    /// <summary>
    /// A referral assigned to the user, with its assessments, as the server gives it.
    /// </summary>
    public class AssessmentsServiceModel
    {
        public AssessmentReferralServiceModel AssessmentReferral { get; set; }
        public List<AssessmentServiceModel> Assessments { get; set; } = [];
    }

    /// <summary>
    /// A referral as the server gives and takes it.
    /// </summary>
    public class AssessmentReferralServiceModel
    {
        public string ID { get; set; }
        public string AssessmentReferralId { get; set; }
        public string EpisodeID { get; set; }
        public string AssessmentId { get; set; }
        public string ClientId { get; set; }
        public AgedCareClientServiceModel Client { get; set; }
        public string? Status { get; set; }
        public string? StatusReason { get; set; }
        public string StatusDescription { get; set; }
        public string AssessmentType { get; set; }
        public string AssessmentSetting { get; set; }
        public string? Priority { get; set; }
        public string PriorityReason { get; set; }
        public string OutletId { get; set; }
        public string OutletName { get; set; }
        public bool IsSelfReferral { get; set; }
        public bool CanConvertToComprehensiveAssessment { get; set; }
        public string? EndOfLifePathway { get; set; }
        public DateTimeOffset? IssueDate { get; set; }
        public DateTimeOffset? AcceptanceDate { get; set; }
        public DateTimeOffset? KpiDueDate { get; set; }
        public string KpiMilestone { get; set; }
        public DateTimeOffset? DateOfFirstIntervention { get; set; }
        public string FirstInterventionOutcome { get; set; }
        public string FirstInterventionTiming { get; set; }
    }

    /// <summary>
    /// An assessment of a referral as the server gives and takes it, with its answers.
    /// </summary>
    public class AssessmentServiceModel
    {
        public string ID { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
        public string StatusReason { get; set; }
        public string NsafVersionNumber { get; set; }
        public double UIVersionNumber { get; set; }
        public bool IsCheckedOut { get; set; }
        public string IATOutcome { get; set; }
        public List<IATAttributeServiceModel> IATAttributes { get; set; } = [];
        public List<AnswerModel> Answers { get; set; } = [];

        /// <summary>
        /// What the server knows of the client's earlier assessments and approvals.
        /// </summary>
        public SupportPlanSummaryModel SupportPlanSummary { get; set; }
    }

    /// <summary>
    /// A question of the assessment and its answer, as the server summarises them.
    /// </summary>
    public class IATAttributeServiceModel
    {
        public string QuestionText { get; set; }
        public string Answer { get; set; }
    }

    /// <summary>
    /// A referral's assessment that the device cancelled, as the server takes it.
    /// </summary>
    public class CancelledAssessmentServiceModel
    {
        public string ReferralId { get; set; }
        public string AssessmentId { get; set; }
        public string Status { get; set; }
        public string StatusReason { get; set; }
        public string StatusComment { get; set; }
    }

    /// <summary>
    /// The referral the server created for a client.
    /// </summary>
    public class CreateReferralResultServiceModel
    {
        public string ReferralId { get; set; }
        public string EpisodeId { get; set; }
        public string AssessmentId { get; set; }
    }
}
