namespace Toolbox.Mobile.Assessments.Model.Referrals;

public partial class BaseReferralModel
{
    /// <summary>
    /// True when the server has given the referral to another assessor.
    /// </summary>
    public bool IsReassigned { get; set; }

    /// <summary>
    /// True when the referral could not be matched to a facility or outlet the server knows.
    /// </summary>
    public bool IsUnmatched { get; set; }

    public DateTime? LastViewed { get; set; }
}
