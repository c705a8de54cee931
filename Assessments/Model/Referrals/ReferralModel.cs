using Toolbox.Mobile.Assessments.Model.Assessments;

namespace Toolbox.Mobile.Assessments.Model.Referrals;

/// <summary>
/// A referral of a client in a residential facility for an AN-ACC assessment.
/// </summary>
public class ReferralModel : BaseReferralModel
{
    /// <summary>
    /// The LoginId of the assessor the referral is assigned to.
    /// </summary>
    public string AssessorId { get; set; }

    /// <summary>
    /// The description of the AN-ACC assessment type asked for (see AssessmentTypeModelMapper).
    /// </summary>
    public string CareType { get; set; }

    public EpisodeAssessmentModel Assessment { get; set; }

    /// <summary>
    /// True when the assessor made the referral on the device.
    /// </summary>
    public bool IsSelfReferred { get; set; }

    /// <summary>
    /// True when the server refused the last upload; a sync uploads it again.
    /// </summary>
    public bool IsRejected { get; set; }

    /// <summary>
    /// True once uploaded as complete.
    /// </summary>
    public bool IsComplete { get; set; }

    public DateTime? UploadedOn { get; set; }

    /// <summary>
    /// Marked to be removed from the device at the next sync.
    /// </summary>
    public bool IsPendingDelete { get; set; }

    /// <summary>
    /// Its assessment is marked to be dropped at the next sync, before the referral downloads again.
    /// </summary>
    public bool IsAssessmentPendingDelete { get; set; }

    /// <summary>
    /// A self-made referral asks for the type of assessment its assessor chose.
    /// </summary>
    public void UpdateCareType()
    {
        CareType = Assessment?.Assessment?.AssessmentType ?? CareType;
    }
}
