using Toolbox.Mobile.Assessments.Mappers;
using Toolbox.Mobile.Assessments.Model.Referrals;
using Toolbox.Mobile.Assessments.Model.SupportPlan;
using Toolbox.Mobile.Assessments.Model.SupportPlan.Recommendations;
using Toolbox.Mobile.Data.Assessments.Repositories;

namespace Toolbox.Mobile.Assessments.Repositories;

/// <summary>
/// The support plans of the referrals' assessments: their recommendations, and their upload,
/// which goes with the assessment's.
/// </summary>
public class SupportPlanRepository
{
    private readonly IATReferralDataRepository _dataRepository;
    private readonly IATAssessmentRepository _iatAssessmentRepository;

    public SupportPlanRepository(IATReferralDataRepository dataRepository, IATAssessmentRepository iatAssessmentRepository)
    {
        _dataRepository = dataRepository;
        _iatAssessmentRepository = iatAssessmentRepository;
    }

    /// <summary>
    /// Adds the recommendation (a null one is ignored); <paramref name="save"/> keeps the referral.
    /// </summary>
    public async Task SaveRecommendation(IATReferralModel referral, RecommendationModel? recommendation, bool save)
    {
        if (recommendation is not null)
        {
            referral.Assessment.SupportPlan ??= new();
            referral.Assessment.SupportPlan.GoalsAndRecommendations ??= new GoalsAndRecommendationsModel();
            referral.Assessment.SupportPlan.GoalsAndRecommendations.GeneralRecommendations.Add(recommendation);
            await SaveAsync(referral, save);
        }
    }

    /// <summary>
    /// Removes the general recommendations with that description; <paramref name="save"/> keeps the referral.
    /// </summary>
    public async Task RemoveGeneralRecommendationByDescription(IATReferralModel referral, string description, bool save)
    {
        referral.Assessment.SupportPlan?.GoalsAndRecommendations?.GeneralRecommendations.RemoveAll(r => r.Description == description);
        await SaveAsync(referral, save);
    }

    public Task CheckIfSuccessfullyUploaded(IEnumerable<IATReferralModel> referrals, bool updateStatus) =>
        _iatAssessmentRepository.CheckIfSuccessfullyUploaded(referrals, updateStatus);

    private async Task SaveAsync(IATReferralModel referral, bool save)
    {
        if (save)
        {
            await _dataRepository.UpsertAsync(referral.ToIATReferralDataModel());
        }
    }
}
