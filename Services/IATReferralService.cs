/*
 * Reads, updates and creates IAT referrals under the referrals URL. Each public method builds an
 * escaped path or a request body and goes through SendAsync, which sends an authenticated request
 * (GET by default) and decodes it with ReferralsSerializerContext.
 */
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Services.Models.Assessments;

namespace Toolbox.Mobile.Services
{
    /// <summary>
    /// Talks to the server's IAT referrals; a failed call gives null (false for an update).
    /// </summary>
    public class IATReferralService : IIATReferralService
    {
        private readonly IRestWebService _restWebService;
        private readonly EnvironmentHelper _environmentHelper;

        public IATReferralService(IRestWebService restWebService, EnvironmentHelper environmentHelper)
        {
            _restWebService = restWebService;
            _environmentHelper = environmentHelper;
        }

        /// <summary>
        /// Null client or assessment ids are sent as empty values, so both parameters are always
        /// present: ids r1, c2 and null give r1?clientId=c2&amp;assessmentId=.
        /// </summary>
        public Task<AssessmentReferralServiceModel> GetReferral(string referralId, string clientId, string assessmentId) =>
            SendAsync<AssessmentReferralServiceModel>($"{Uri.EscapeDataString(referralId)}?clientId={Uri.EscapeDataString(clientId ?? "")}&assessmentId={Uri.EscapeDataString(assessmentId ?? "")}");

        /// <summary>
        /// The result is whether the PUT returned a referral; the body returned is dropped.
        /// </summary>
        public async Task<bool> UpdateReferral(AssessmentReferralServiceModel referral) =>
            await SendAsync<AssessmentReferralServiceModel>(Uri.EscapeDataString(referral.ID), referral, HttpMethod.Put) is not null;

        /// <summary>
        /// Posts to the referrals URL itself, since the empty path loses its trailing slash in
        /// SendAsync, and the server's reply is decoded as the creation result.
        /// </summary>
        public Task<CreateReferralResultServiceModel> CreateReferralDetailAsync(string id, string refPriority, string refReason, string assessmentType, string outletId, string assessmentSetting, string endOfLifePathway = null) =>
            SendAsync<CreateReferralResultServiceModel>("", new CreateReferralRequestServiceModel
            {
                ClientId = id,
                Priority = refPriority,
                PriorityReason = refReason,
                AssessmentType = assessmentType,
                OutletId = outletId,
                AssessmentSetting = assessmentSetting,
                EndOfLifePathway = endOfLifePathway
            }, HttpMethod.Post);

        /// <summary>
        /// Trimming the trailing slash turns an empty path into the bare collection URL; any path
        /// that ends in "/" loses that slash too.
        /// </summary>
        private Task<T> SendAsync<T>(string path, object request = null, HttpMethod method = null) where T : class =>
            _restWebService.GetDataAuthenticatedAsync<T>(ReferralsSerializerContext.Default,
                                                         new Uri($"{_environmentHelper.IATReferralsUrl}/{path}".TrimEnd('/')),
                                                         request, method ?? HttpMethod.Get);
    }
}
