using Toolbox.Mobile.Assessments.Model.Assessments;
using Toolbox.Mobile.Assessments.Model.Referrals;
using Toolbox.Mobile.Services.Models.Assessments;

namespace Toolbox.Mobile.Assessments.AlgorithmProcessors;

/// <summary>
/// What each version's IAT classification processor does: the outcome of a referral's assessment,
/// whether it can be worked out yet, the RCP prompt and the prompts the server's assessment carries.
/// </summary>
public abstract class IATClassificationAlgorithmProcessorBase
{
    public abstract bool CanCalculateIATOutcome(IATReferralModel referral);

    public abstract string CalculateIATOutcome(IATReferralModel referral, bool showMatchDetail = false);

    public abstract bool CalculateRCPPrompt(IATReferralModel referral);

    public abstract void LoadPrompts(EpisodeAssessmentModel model, AssessmentServiceModel assessment);

    /// <summary>
    /// The classification that the referral's own data decides, before any score is read: a referral
    /// on the end-of-life pathway is classified for end-of-life care. Empty otherwise.
    /// </summary>
    public virtual string CalculateIATClassification(IATReferralModel referral)
    {
        return referral?.IsEndOfLifePathway == true ? "SAH End-Of-Life" : string.Empty;
    }

    /// <summary>
    /// The classification from the scores and complexity factors; versions without score bands
    /// give none.
    /// </summary>
    public virtual string CalculateIATClassification(IAssessmentScores scores, IComplexityCalculator complexityCalculator)
    {
        return string.Empty;
    }
}
