using Toolbox.Mobile.Assessments.Model.EnumTypes;
using Toolbox.Mobile.Business.Model;

namespace Toolbox.Mobile.Assessments.Model.Referrals;

/// <summary>
/// What referrals have in common: the client referred, where the referral stands on the device
/// and its status on the server.
/// </summary>
public class BaseReferralModel
{
    public string Id { get; set; }
    public string ClientId { get; set; }
    public ClientModel? Client { get; set; }

    public ReferralStateModel State { get; set; }
    public ReferralStatusModel? Status { get; set; }
    public ReferralStatusReasonModel? StatusReason { get; set; }
    public string StatusDescription { get; set; }
    public string StatusDescriptionOther { get; set; }

    /// <summary>
    /// True when the referral's client could not be matched to a client the server knows.
    /// </summary>
    public bool IsUnmatchedClient { get; set; }

    /// <summary>
    /// True when the referral's assessment may no longer be changed.
    /// </summary>
    public bool IsAssessmentReadonly { get; set; }

    /// <summary>
    /// True when the server has given the referral to another assessor.
    /// </summary>
    public bool IsReassigned { get; set; }

    /// <summary>
    /// True when the referral could not be matched to a facility or outlet the server knows.
    /// </summary>
    public bool IsUnmatched { get; set; }

    public DateTime? LastViewed { get; set; }

    /// <summary>
    /// True when the referral has changes not yet backed up to the server.
    /// </summary>
    public virtual bool IsDirty { get; set; }

    public virtual void ClearDirty()
    {
        IsDirty = false;
    }
}
