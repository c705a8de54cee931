using Toolbox.Mobile.Assessments.Model.EnumTypes;
using Toolbox.Mobile.Assessments.Model.SupportPlan;
using Toolbox.Mobile.Assessments.Model.SupportPlan.Review;
using Toolbox.Mobile.Business.Model;

namespace Toolbox.Mobile.Assessments.Model.Assessments;

/// <summary>
/// A referral's assessment in its episode: its status, consents, outcome and support plan, and
/// the answered questionnaire.
/// </summary>
public class EpisodeAssessmentModel
{
    public string Id { get; set; }

    /// <summary>
    /// The id the server gave the assessment, once uploaded.
    /// </summary>
    public string ServerAssessmentId { get; set; }

    public AssessmentModel? Assessment { get; set; }

    /// <summary>
    /// True when the answers changed since the last upload.
    /// </summary>
    public bool IsDirty => Assessment?.IsDirty ?? false;

    public EpisodeAssessmentStatusTypeModel Status { get; set; }
    public string StatusReason { get; set; }
    public string StatusComments { get; set; }
    public string CompletionReason { get; set; }

    public AssessmentTypeModel AssessmentType { get; set; }
    public double AssessmentVersionId { get; set; }
    public double AssessmentUIVersionId { get; set; }

    /// <summary>
    /// True while the server has the assessment checked out to this assessor.
    /// </summary>
    public bool IsCheckedOut { get; set; }

    public ObservableRangeCollection<AssessmentConsentModel> Consents { get; set; } = new();

    public DateTimeOffset? TriageCompletionDate { get; set; }
    public string IATOutcome { get; set; }

    public string ExceptionalCircumstancesStage { get; set; }
    public string ReasonForSkippingAssessment { get; set; }
    public string ReasonForExceptionalCircumstancesDescription { get; set; }

    public EndOfLifePathwayTypeModel? EndOfLifePathway { get; set; }
    public string EndOfLifeDetails { get; set; }
    public EndOfLifeFormVerificationTypeModel? EndOfLifeFormVerification { get; set; }
    public PriorityModel? Priority { get; set; }
    public string PriorityReason { get; set; }

    public bool RCPPromptFlag { get; set; }
    public bool ATOngoingPromptFlag { get; set; }
    public bool ATShortTermPromptFlag { get; set; }
    public bool HMShortTermPromptFlag { get; set; }

    public SupportPlanModel? SupportPlan { get; set; }
    public SupportPlanSummaryModel? SupportPlanSummary { get; set; }
    public SupportPlanReviewModel? SupportPlanReview { get; set; }
}
