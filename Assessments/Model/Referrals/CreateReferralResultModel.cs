namespace Toolbox.Mobile.Assessments.Model.Referrals;

/// <summary>
/// The referral the server created for a client.
/// </summary>
public class CreateReferralResultModel
{
    public string ReferralId { get; set; }
    public string EpisodeId { get; set; }
    public string AssessmentId { get; set; }
}
