using Toolbox.Mobile.Assessments.Model.Assessments;
using Toolbox.Mobile.Data.Assessments.Repositories;

namespace Toolbox.Mobile.Assessments.Repositories;

/// <summary>
/// Keeps each assessment's answers on the device as they change, in the kept referral that holds
/// the assessment, where the referral is read from.
/// </summary>
public class AssessmentRepository
{
    private readonly IATReferralDataRepository _referrals;

    public AssessmentRepository(IATReferralDataRepository referrals)
    {
        _referrals = referrals;
    }

    public async Task SaveAsync(AssessmentModel assessment)
    {
        var referral = (await _referrals.GetAsync()).FirstOrDefault(x => x.Assessment?.Id == assessment.Id);
        if (referral != null)
        {
            referral.Assessment.Answers = [.. assessment.Answers];
            await _referrals.UpsertAsync(referral);
        }
    }
}
