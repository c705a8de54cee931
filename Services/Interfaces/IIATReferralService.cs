using Toolbox.Mobile.Services.Models.Assessments;

namespace Toolbox.Mobile.Services.Interfaces
{
    /// <summary>
    /// The server's IAT referrals: one referral's details, their update, and new referrals.
    /// </summary>
    public interface IIATReferralService
    {
        Task<AssessmentReferralServiceModel> GetReferral(string referralId, string clientId, string assessmentId);

        Task<bool> UpdateReferral(AssessmentReferralServiceModel referral);

        Task<CreateReferralResultServiceModel> CreateReferralDetailAsync(string id, string refPriority, string refReason, string assessmentType, string outletId, string assessmentSetting, string endOfLifePathway = null);
    }
}
