using Toolbox.Mobile.Assessments.Model.Assessments;
using Toolbox.Mobile.Assessments.Model.EnumTypes;
using Toolbox.Mobile.Core.Common;

namespace Toolbox.Mobile.Assessments.Model.Referrals;

/// <summary>
/// A referral of a client for an IAT assessment, with its assessment, its pathways and its dates.
/// </summary>
public partial class IATReferralModel : BaseReferralModel
{
    /// <summary>
    /// A referral taken from the server waits for its check-out.
    /// </summary>
    public IATReferralModel()
    {
        State = ReferralStateModel.AcceptedPendingCheckout;
    }

    /// <summary>
    /// The referral's id, as the server knows it.
    /// </summary>
    public string ReferralId => Id;

    public string EpisodeId { get; set; }

    public EpisodeAssessmentModel? Assessment { get; set; }

    /// <summary>
    /// The description of the assessment's type (see AssessmentTypeModelMapper).
    /// </summary>
    public string AssessmentType { get; set; }
    public string AssessmentSetting { get; set; }
    public bool CanConvertToComprehensiveAssessment { get; set; }
    public bool IsSelfReferral { get; set; }

    public string OutletId { get; set; }
    public string OutletName { get; set; }

    public PriorityModel? Priority { get; set; }
    public PriorityModel? PriorityOriginal { get; set; }
    public string PriorityReason { get; set; }

    public EndOfLifePathwayTypeModel? EndOfLifePathway { get; set; }
    public string EndOfLifeDetails { get; set; }
    public EndOfLifeFormVerificationTypeModel? EndOfLifeFormVerification { get; set; }

    public FirstInterventionModel? FirstIntervention { get; set; }
    public KpiModel? Kpi { get; set; }

    public DateTimeOffset? DueDate { get; set; }
    public DateTimeOffset? IssueDate { get; set; }
    public DateTimeOffset? AcceptanceDate { get; set; }

    /// <summary>
    /// When the server confirmed the upload of the finished referral.
    /// </summary>
    public DateTimeOffset? SuccessfullyUploadedTime { get; set; }

    /// <summary>
    /// True when a questionnaire version is kept on the device for the referral (see PostInstanceSetup).
    /// </summary>
    public bool IsVersionValid { get; private set; }

    public bool IsEndOfLifePathway => EndOfLifePathway.HasValue;

    /// <summary>
    /// True once exceptional circumstances have been commenced at some stage.
    /// </summary>
    public bool IsECPathway => !string.IsNullOrEmpty(Assessment?.ExceptionalCircumstancesStage);

    public bool IsSupportPlanReview => AssessmentType == AssessmentTypeModel.SupportPlanReview.ToDescriptionString();

    /// <summary>
    /// True when the assessment has been finalised (its finalise answer is "Yes").
    /// </summary>
    public bool IsFinalised => Assessment?.Assessment?.Answers.Any(a => a.ControlId == "global_FinaliseAssessment_Bln" && a.AnswerValue == "Yes") ?? false;

    /// <summary>
    /// True while the server has the assessment checked out to this assessor.
    /// </summary>
    public bool IsDownloaded => Assessment?.IsCheckedOut ?? false;

    /// <summary>
    /// True when the state is one that only a checked-out assessment has.
    /// </summary>
    public bool IsDownloadedByState => State is ReferralStateModel.IATCheckedOutAssessment or ReferralStateModel.IATAcceptedRevisionRequired or ReferralStateModel.IATCompletedRevisionRequired;

    /// <summary>
    /// The date that decides the questionnaire version: acceptance, else issue, else now.
    /// </summary>
    public DateTimeOffset VersionDateValue => AcceptanceDate ?? IssueDate ?? DatetimeHelper.GetCurrentDateTimeOffsetDateAndTime;

    /// <summary>
    /// Dirty too when the assessment's answers or the first intervention changed.
    /// </summary>
    public override bool IsDirty
    {
        get => base.IsDirty || (Assessment?.Assessment?.IsDirty ?? false) || (FirstIntervention?.IsDirty ?? false);
        set => base.IsDirty = value;
    }

    public override void ClearDirty()
    {
        base.ClearDirty();
        if (Assessment?.Assessment is not null)
        {
            Assessment.Assessment.IsDirty = false;
        }
        FirstIntervention?.ClearDirty();
    }

    /// <summary>
    /// The IAT outcome taken for the assessment; null when none has been.
    /// </summary>
    public string GetIATOutcome() => Assessment?.IATOutcome;
}
