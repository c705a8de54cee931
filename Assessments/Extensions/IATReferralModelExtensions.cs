/*
 * Sorts IAT referrals into worklist categories. A private switch gives each referral at most one
 * category from its review flag, state, assessment status and priority, and CategoriseReferrals
 * groups by it, dropping referrals with none. Categories that no referral falls in get no key, so
 * callers must not expect an empty list for them.
 */
using Toolbox.Mobile.Assessments.Model.EnumTypes;
using Toolbox.Mobile.Assessments.Model.Referrals;
using Toolbox.Mobile.Business.Managers;

namespace Toolbox.Mobile.Assessments.Extensions;

public static class IATReferralModelExtensions
{
    /// <summary>
    /// The referrals by category, from their assessment's status: reviews by whether commenced,
    /// untriaged urgent ones apart; referrals in no category are left out.
    /// </summary>
    public static Dictionary<IATReferralCategoryModel, List<IATReferralModel>> CategoriseReferrals(this List<IATReferralModel> referrals, AuthenticationManager authenticationManager) =>
        referrals.Select(r => (Category: Categorise(r), Referral: r))
                 .Where(x => x.Category.HasValue)
                 .GroupBy(x => x.Category.Value)
                 .ToDictionary(g => g.Key, g => g.Select(x => x.Referral).ToList());

    /// <summary>
    /// Arms are tried in order and the first match wins, so any support plan review is placed by
    /// its state alone. An urgent referral pending determination goes to
    /// UrgentServicesPendingTriage before the plain pending arm is reached. A non-review with a
    /// null Assessment matches no status arm and gets null.
    /// </summary>
    private static IATReferralCategoryModel? Categorise(IATReferralModel referral) => referral switch
    {
        { IsSupportPlanReview: true, State: ReferralStateModel.SPRPendingCommencement } => IATReferralCategoryModel.SPRNotStarted,
        { IsSupportPlanReview: true } => IATReferralCategoryModel.SPRInProgress,
        { Assessment.Status: EpisodeAssessmentStatusTypeModel.AssessmentPendingDetermination, Priority: PriorityModel.Urgent } => IATReferralCategoryModel.UrgentServicesPendingTriage,
        { Assessment.Status: EpisodeAssessmentStatusTypeModel.AssessmentPendingDetermination } => IATReferralCategoryModel.TriageNotStarted,
        { Assessment.Status: EpisodeAssessmentStatusTypeModel.Triage } => IATReferralCategoryModel.TriageInProgress,
        { Assessment.Status: EpisodeAssessmentStatusTypeModel.TriageCompleted } => IATReferralCategoryModel.AssessmentNotStarted,
        { Assessment.Status: EpisodeAssessmentStatusTypeModel.InProgress } => IATReferralCategoryModel.AssessmentInProgress,
        _ => null
    };
}
