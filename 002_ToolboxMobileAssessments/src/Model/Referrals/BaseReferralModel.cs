namespace Toolbox.Mobile.Assessments.Model.Referrals;

/// <summary>
/// What referrals have in common.
/// </summary>
public class BaseReferralModel
{
    /// <summary>
    /// True when the referral's assessment may no longer be changed.
    /// </summary>
    public bool IsAssessmentReadonly { get; set; }
}
