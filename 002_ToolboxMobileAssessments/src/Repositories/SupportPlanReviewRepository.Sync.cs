using Toolbox.Mobile.Services.Models.Assessments;

namespace Toolbox.Mobile.Assessments.Repositories;

public partial class SupportPlanReviewRepository
{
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
}
