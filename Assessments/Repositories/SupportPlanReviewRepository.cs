using Toolbox.Mobile.Assessments.Mappers;
using Toolbox.Mobile.Assessments.Model.Referrals;
using Toolbox.Mobile.Data.Assessments.Repositories;
using Toolbox.Mobile.Services;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Services.Models.Assessments;

namespace Toolbox.Mobile.Assessments.Repositories;

/// <summary>
/// The support plan reviews of the referrals, on the device and with the server.
/// </summary>
public class SupportPlanReviewRepository
{
    private readonly IATReferralDataRepository _dataRepository;
    private readonly IRestWebService _restWebService;
    private readonly EnvironmentHelper _environmentHelper;

    public SupportPlanReviewRepository(IATReferralDataRepository dataRepository, IRestWebService restWebService, EnvironmentHelper environmentHelper)
    {
        _dataRepository = dataRepository;
        _restWebService = restWebService;
        _environmentHelper = environmentHelper;
    }

    /// <summary>
    /// Keeps the commenced review and tells the server it has started; false when the server was
    /// not told.
    /// </summary>
    public async Task<bool> StartSupportPlanReviewAsync(IATReferralModel referral)
    {
        await _dataRepository.UpsertAsync(referral.ToIATReferralDataModel());

        return await SendAsync(referral, "start");
    }

    /// <summary>
    /// Hands the review back to the server.
    /// </summary>
    public Task<bool> CheckInAsync(IATReferralModel referral) => SendAsync(referral, "checkin");

    /// <summary>
    /// Downloads the user's current reviews and keeps each with its referral on the device.
    /// Throws when the download fails.
    /// </summary>
    public async Task GetCurrentReviewsFromServerAsync(string loginId)
    {
        var reviews = await _restWebService.GetDataAuthenticatedAsync<List<CurrentReviewServiceModel>>(CurrentReviewsSerializerContext.Default, new Uri($"{_environmentHelper.SupportPlanReviewsUrl}?loginId={Uri.EscapeDataString(loginId ?? "")}"), null, HttpMethod.Get)
                      ?? throw new Exception("Could not download the support plan reviews");
        foreach (var review in reviews)
        {
            var referral = await _dataRepository.GetAsync(review.ReferralId);
            if (referral?.Assessment is not null)
            {
                referral.Assessment.SupportPlanReview = review.Review;
                await _dataRepository.UpsertAsync(referral);
            }
        }
    }

    private async Task<bool> SendAsync(IATReferralModel referral, string action) =>
        (await _restWebService.GetDataAuthenticatedAsync<AssessmentUploadResultServiceModel>(ReferralsSerializerContext.Default, new Uri($"{_environmentHelper.SupportPlanReviewsUrl}/{Uri.EscapeDataString(referral.Id)}/{action}"), null, HttpMethod.Post))?.Success ?? false;
}
