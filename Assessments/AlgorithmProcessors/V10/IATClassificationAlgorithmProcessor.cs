/*
 * Turns the answers in a referral's assessment into an outcome label of "HCP" or "CHSP", or an
 * empty string when no outcome can be worked out. CalculateIATClassification is the entry point:
 * it checks that assessment data is present, then runs CanCalculateIATOutcome through a private
 * guard, and only then runs CalculateIATOutcome. Both public calculators read answers the same
 * way. A missing required answer becomes -1, a missing optional one becomes 0, and each carer flag
 * becomes 0 or 1. Every value read is logged through Logger.Debug, and the class keeps no state of
 * its own between calls.
 */
using Toolbox.Mobile.Assessments.Model.Referrals;
using Toolbox.Mobile.Assessments.Model.Assessments;
using Toolbox.Mobile.Services.Models.Assessments;
using Toolbox.Mobile.Core.Log.Loggers;
using Toolbox.Mobile.Assessments.Extensions;

namespace Toolbox.Mobile.Assessments.AlgorithmProcessors.V10
{
    public class IATClassificationAlgorithmProcessor : IATClassificationAlgorithmProcessorBase
    {
        /// <summary>
        /// Always returns false; the referral is never read.
        /// </summary>
        public override bool CalculateRCPPrompt(IATReferralModel referral)
        {
            return false;
        }

        /// <summary>
        /// Empty body, so nothing is loaded into the model or the assessment.
        /// </summary>
        public override void LoadPrompts(EpisodeAssessmentModel model, AssessmentServiceModel assessment)
        {
            
        }

        /// <summary>
        /// Returns true only when the assessment exists and all five answers that default to -1 are
        /// present with a score above -1. The other values are read and logged but do not affect
        /// the result.
        /// </summary>
        public override bool CanCalculateIATOutcome(IATReferralModel referral)
        {
            AssessmentModel assessmentModel = referral?.Assessment?.Assessment;

            if (assessmentModel != null)
            {
                // -1 marks a missing answer, so a real score of 0 still counts as answered.
                var sum_Functional = assessmentModel.GetAnswerByQuestionTitle("FUN.FunctionalSum")?.AnswerScore ?? -1;
                Logger.Debug($"IAT Outcome: {nameof(sum_Functional)}={sum_Functional}");

                var sum_OarsIadl = assessmentModel.GetAnswerByQuestionTitle("FUN.OarsIadlSum")?.AnswerScore ?? -1;
                Logger.Debug($"IAT Outcome: {nameof(sum_OarsIadl)}={sum_OarsIadl}");

                // Counts every health condition answer except the one whose value is the
                // no-conditions entry. A null list gives 0. For example, a single no-conditions
                // answer gives 0, and three real conditions give 3.
                var count_HealthConditions = assessmentModel.GetAnswers("healthCondition_HealthConditionType")?.Count(a => a.AnswerValue != "0000:No health conditions present:No health conditions present") ?? 0;
                Logger.Debug($"IAT Outcome: {nameof(count_HealthConditions)}={count_HealthConditions}");

                // Defaults to 0 rather than -1, so a missing sum never blocks the calculation. The
                // vision score works the same way.
                var sum_SensoryImpairment = assessmentModel.GetAnswerByQuestionTitle("PPHF.SensoryImpairmentSum")?.AnswerScore ?? 0;
                Logger.Debug($"IAT Outcome: {nameof(sum_SensoryImpairment)}={sum_SensoryImpairment}");

                var score_PPHF_ExperiencesDifficultySleeping = assessmentModel.GetAnswer("client_ExperiencesDifficultySleeping_Bln")?.AnswerScore ?? -1;
                Logger.Debug($"IAT Outcome: {nameof(score_PPHF_ExperiencesDifficultySleeping)}={score_PPHF_ExperiencesDifficultySleeping}");

                var score_PPHFVisionImpairment = assessmentModel.GetAnswer("client_VisionImpairment")?.AnswerScore ?? 0;
                Logger.Debug($"IAT Outcome: {nameof(score_PPHFVisionImpairment)}={score_PPHFVisionImpairment}");

                var score_Function_HeavyHousework = assessmentModel.GetAnswer("client_HeavyHousework")?.AnswerScore ?? -1;
                Logger.Debug($"IAT Outcome: {nameof(score_Function_HeavyHousework)}={score_Function_HeavyHousework}");

                var score_Social_FeelsLonelyDownOrSociallyIsolated = assessmentModel.GetAnswer("client_FeelsLonelyDownOrSociallyIsolated")?.AnswerScore ?? -1;
                Logger.Debug($"IAT Outcome: {nameof(score_Social_FeelsLonelyDownOrSociallyIsolated)}={score_Social_FeelsLonelyDownOrSociallyIsolated}");

                // Each carer flag reduces a list of answers to 0 or 1. It is 1 if any answer
                // scores exactly 1, and 0 if none do or the list is null.
                var score_Carer_FactorsAffectingCareAvailability = (assessmentModel.GetAnswers("carer_FactorsAffectingCareAvailabilitySustainability_Bln")?.Any(a => a.AnswerScore == 1) ?? false) ? 1 : 0;
                Logger.Debug($"IAT Outcome: {nameof(score_Carer_FactorsAffectingCareAvailability)}={score_Carer_FactorsAffectingCareAvailability}");

                var score_Carer_ProvidesLightCleaningSupport = (assessmentModel.GetAnswers("carer_CarerProvidesLightCleaningSupport_Bln")?.Any(a => a.AnswerScore == 1) ?? false) ? 1 : 0;
                Logger.Debug($"IAT Outcome: {nameof(score_Carer_ProvidesLightCleaningSupport)}={score_Carer_ProvidesLightCleaningSupport}");

                var score_Carer_Living = (assessmentModel.GetAnswers("carer_CarerLiving_Bln")?.Any(a => a.AnswerScore == 1) ?? false) ? 1 : 0;
                Logger.Debug($"IAT Outcome: {nameof(score_Carer_Living)}={score_Carer_Living}");

                var score_Carer_ProvidesCareCoordination = (assessmentModel.GetAnswers("carer_CarerProvidesCareCoordinationSupport_Bln")?.Any(a => a.AnswerScore == 1) ?? false) ? 1 : 0;
                Logger.Debug($"IAT Outcome: {nameof(score_Carer_ProvidesCareCoordination)}={score_Carer_ProvidesCareCoordination}");

                var score_Carer_ProvidesSocialSupport = (assessmentModel.GetAnswers("carer_CarerProvidesSocialSupport_Bln")?.Any(a => a.AnswerScore == 1) ?? false) ? 1 : 0;
                Logger.Debug($"IAT Outcome: {nameof(score_Carer_ProvidesSocialSupport)}={score_Carer_ProvidesSocialSupport}");

                var score_Carer_ProvidesEmotionalSupport = (assessmentModel.GetAnswers("carer_CarerProvidesEmotionalSupport_Bln")?.Any(a => a.AnswerScore == 1) ?? false) ? 1 : 0;
                Logger.Debug($"IAT Outcome: {nameof(score_Carer_ProvidesEmotionalSupport)}={score_Carer_ProvidesEmotionalSupport}");

                // These five conditions must stay in step with the guard in CalculateIATOutcome,
                // which rejects the same five values at -1 or below.
                return sum_Functional > -1
                    && sum_OarsIadl > -1
                    && score_PPHF_ExperiencesDifficultySleeping > -1
                    && score_Function_HeavyHousework > -1
                    && score_Social_FeelsLonelyDownOrSociallyIsolated > -1;
            }

            return false;
        }

        /// <summary>
        /// Returns "HCP" if the referral has an active plan or matches any of eight answer
        /// patterns, otherwise "CHSP". It returns an empty string if there is no assessment or a
        /// required answer is missing. With showMatchDetail the label is followed by the last
        /// logged detail line.
        /// </summary>
        public override string CalculateIATOutcome(IATReferralModel referral, bool showMatchDetail = false)
        {
            bool meetsCriteria = false;
            AssessmentModel assessmentModel = referral?.Assessment?.Assessment;

            if (assessmentModel != null)
            {
                // A nullable result, so a missing summary or plan flag is treated as false.
                var hasApprovedHCP = referral?.Assessment?.SupportPlanSummary?.HasActiveHCP;
                string detail = $"IAT Outcome: {nameof(hasApprovedHCP)}={hasApprovedHCP ?? false}";
                Logger.Debug(detail);

                // An active plan decides the outcome without reading any answers. In that case,
                // detail holds only this flag line when showMatchDetail is set.
                if (hasApprovedHCP ?? false)
                {
                    meetsCriteria = true;
                }
                else
                {

                    // These reads repeat the ones in CanCalculateIATOutcome, with the same
                    // defaults, so both methods treat a missing answer alike.
                    var sum_Functional = assessmentModel.GetAnswerByQuestionTitle("FUN.FunctionalSum")?.AnswerScore ?? -1;
                    Logger.Debug($"IAT Outcome: {nameof(sum_Functional)}={sum_Functional}");

                    var sum_OarsIadl = assessmentModel.GetAnswerByQuestionTitle("FUN.OarsIadlSum")?.AnswerScore ?? -1;
                    Logger.Debug($"IAT Outcome: {nameof(sum_OarsIadl)}={sum_OarsIadl}");

                    var count_HealthConditions = assessmentModel.GetAnswers("healthCondition_HealthConditionType")?.Count(a => a.AnswerValue != "0000:No health conditions present:No health conditions present") ?? 0;
                    Logger.Debug($"IAT Outcome: {nameof(count_HealthConditions)}={count_HealthConditions}");

                    var sum_SensoryImpairment = assessmentModel.GetAnswerByQuestionTitle("PPHF.SensoryImpairmentSum")?.AnswerScore ?? 0;
                    Logger.Debug($"IAT Outcome: {nameof(sum_SensoryImpairment)}={sum_SensoryImpairment}");

                    var score_PPHF_ExperiencesDifficultySleeping = assessmentModel.GetAnswer("client_ExperiencesDifficultySleeping_Bln")?.AnswerScore ?? -1;
                    Logger.Debug($"IAT Outcome: {nameof(score_PPHF_ExperiencesDifficultySleeping)}={score_PPHF_ExperiencesDifficultySleeping}");

                    var score_PPHFVisionImpairment = assessmentModel.GetAnswer("client_VisionImpairment")?.AnswerScore ?? 0;
                    Logger.Debug($"IAT Outcome: {nameof(score_PPHFVisionImpairment)}={score_PPHFVisionImpairment}");

                    var score_Function_HeavyHousework = assessmentModel.GetAnswer("client_HeavyHousework")?.AnswerScore ?? -1;
                    Logger.Debug($"IAT Outcome: {nameof(score_Function_HeavyHousework)}={score_Function_HeavyHousework}");

                    var score_Social_FeelsLonelyDownOrSociallyIsolated = assessmentModel.GetAnswer("client_FeelsLonelyDownOrSociallyIsolated")?.AnswerScore ?? -1;
                    Logger.Debug($"IAT Outcome: {nameof(score_Social_FeelsLonelyDownOrSociallyIsolated)}={score_Social_FeelsLonelyDownOrSociallyIsolated}");

                    var score_Carer_FactorsAffectingCareAvailability = (assessmentModel.GetAnswers("carer_FactorsAffectingCareAvailabilitySustainability_Bln")?.Any(a => a.AnswerScore == 1) ?? false) ? 1 : 0;
                    Logger.Debug($"IAT Outcome: {nameof(score_Carer_FactorsAffectingCareAvailability)}={score_Carer_FactorsAffectingCareAvailability}");

                    var score_Carer_ProvidesLightCleaningSupport = (assessmentModel.GetAnswers("carer_CarerProvidesLightCleaningSupport_Bln")?.Any(a => a.AnswerScore == 1) ?? false) ? 1 : 0;
                    Logger.Debug($"IAT Outcome: {nameof(score_Carer_ProvidesLightCleaningSupport)}={score_Carer_ProvidesLightCleaningSupport}");

                    var score_Carer_Living = (assessmentModel.GetAnswers("carer_CarerLiving_Bln")?.Any(a => a.AnswerScore == 1) ?? false) ? 1 : 0;
                    Logger.Debug($"IAT Outcome: {nameof(score_Carer_Living)}={score_Carer_Living}");

                    var score_Carer_ProvidesCareCoordination = (assessmentModel.GetAnswers("carer_CarerProvidesCareCoordinationSupport_Bln")?.Any(a => a.AnswerScore == 1) ?? false) ? 1 : 0;
                    Logger.Debug($"IAT Outcome: {nameof(score_Carer_ProvidesCareCoordination)}={score_Carer_ProvidesCareCoordination}");

                    var score_Carer_ProvidesSocialSupport = (assessmentModel.GetAnswers("carer_CarerProvidesSocialSupport_Bln")?.Any(a => a.AnswerScore == 1) ?? false) ? 1 : 0;
                    Logger.Debug($"IAT Outcome: {nameof(score_Carer_ProvidesSocialSupport)}={score_Carer_ProvidesSocialSupport}");

                    var score_Carer_ProvidesEmotionalSupport = (assessmentModel.GetAnswers("carer_CarerProvidesEmotionalSupport_Bln")?.Any(a => a.AnswerScore == 1) ?? false) ? 1 : 0;
                    Logger.Debug($"IAT Outcome: {nameof(score_Carer_ProvidesEmotionalSupport)}={score_Carer_ProvidesEmotionalSupport}");

                    // Stops before any case is evaluated. For example, a missing heavy housework
                    // answer (-1) returns an empty string, even when showMatchDetail is set.
                    if (sum_Functional <= -1
                        || sum_OarsIadl <= -1
                        || score_PPHF_ExperiencesDifficultySleeping <= -1
                        || score_Function_HeavyHousework <= -1
                        || score_Social_FeelsLonelyDownOrSociallyIsolated <= -1)
                    {
                        Logger.Debug($"IAT Outcome: Does not satisfy minimum required answers to calculate outcome");

                        return string.Empty;
                    }

                    // Stays false and appears only in the logged detail, not in the check that
                    // sets meetsCriteria.
                    var meetsCase0 = false;

                    // The only case that needs sum_Functional of 36 or more; the others need less
                    // than 36, and case 2 needs less than 33. For example, sum_Functional 40,
                    // sum_OarsIadl 8, five conditions, sleeping score 1 and loneliness score 2
                    // meet this case, giving "HCP".
                    var meetsCase1 = sum_Functional >= 36
                        && sum_OarsIadl > -1 && sum_OarsIadl < 11
                        && count_HealthConditions >= 5
                        && score_PPHF_ExperiencesDifficultySleeping == 1
                        && score_Social_FeelsLonelyDownOrSociallyIsolated > 0;

                    // The > -1 checks on sum_Functional here and below always hold once the guard
                    // above has passed. Case 2 needs no availability factor, no light cleaning
                    // support, fewer than 6 conditions and a vision score above 0.
                    var meetsCase2 = sum_Functional > -1 && sum_Functional < 33
                        && score_Carer_FactorsAffectingCareAvailability == 0
                        && count_HealthConditions < 6
                        && score_PPHFVisionImpairment > 0
                        && score_Carer_ProvidesLightCleaningSupport == 0;

                    // Cases 3 and 4 share the conditions of no availability factor and 6 or more
                    // conditions. They split on heavy housework: above 0 here, exactly 0 in case
                    // 4.
                    var meetsCase3 = sum_Functional > -1 && sum_Functional < 36
                        && score_Carer_FactorsAffectingCareAvailability == 0
                        && count_HealthConditions >= 6
                        && score_Function_HeavyHousework > 0
                        && score_Social_FeelsLonelyDownOrSociallyIsolated > 0
                        && sum_SensoryImpairment >= 3;

                    var meetsCase4 = sum_Functional > -1 && sum_Functional < 36
                        && score_Carer_FactorsAffectingCareAvailability == 0
                        && count_HealthConditions >= 6
                        && score_Function_HeavyHousework == 0
                        && score_Carer_Living == 0;

                    // Cases 5 to 8 all need an availability factor of 1. Cases 5 to 7 also need no
                    // care coordination support, while case 8 needs it.
                    var meetsCase5 = sum_Functional > -1 && sum_Functional < 36
                        && score_Carer_FactorsAffectingCareAvailability == 1
                        && score_Carer_ProvidesCareCoordination == 0
                        && count_HealthConditions < 5
                        && sum_SensoryImpairment >= 2
                        && score_Carer_ProvidesSocialSupport == 1;

                    // Cases 6 and 7 share 5 or more conditions and split on heavy housework. Case
                    // 6 also needs emotional support.
                    var meetsCase6 = sum_Functional > -1 && sum_Functional < 36
                        && score_Carer_FactorsAffectingCareAvailability == 1
                        && score_Carer_ProvidesCareCoordination == 0
                        && count_HealthConditions >= 5
                        && score_Function_HeavyHousework > 0
                        && score_Carer_ProvidesEmotionalSupport == 1;

                    var meetsCase7 = sum_Functional > -1 && sum_Functional < 36
                        && score_Carer_FactorsAffectingCareAvailability == 1
                        && score_Carer_ProvidesCareCoordination == 0
                        && count_HealthConditions >= 5
                        && score_Function_HeavyHousework == 0;

                    // Needs only three conditions. For example, sum_Functional 20 with both the
                    // availability factor and care coordination set to 1 gives "HCP", whatever the
                    // other answers are.
                    var meetsCase8 = sum_Functional > -1 && sum_Functional < 36
                        && score_Carer_FactorsAffectingCareAvailability == 1
                        && score_Carer_ProvidesCareCoordination == 1;

                    // Replaces the earlier detail text, so showMatchDetail output lists the case
                    // results rather than the plan flag.
                    detail = $"IAT Outcome: {nameof(meetsCase0)}={meetsCase0}, {nameof(meetsCase1)}={meetsCase1}, {nameof(meetsCase2)}={meetsCase2}, {nameof(meetsCase3)}={meetsCase3}, {nameof(meetsCase4)}={meetsCase4}, {nameof(meetsCase5)}={meetsCase5}, {nameof(meetsCase6)}={meetsCase6}, {nameof(meetsCase7)}={meetsCase7}, {nameof(meetsCase8)}={meetsCase8}";
                    Logger.Debug(detail);

                    // Matching any one case is enough, and the order in which cases are checked
                    // does not change the outcome.
                    if (meetsCase1 || meetsCase2 || meetsCase3 || meetsCase4 || meetsCase5 || meetsCase6 || meetsCase7 || meetsCase8)
                    {
                        meetsCriteria = true;
                    }
                }

                // For example, no active plan and no matching case return "CHSP - IAT Outcome:
                // meetsCase0=False, ...".
                if (showMatchDetail)
                {
                    return $"{(meetsCriteria ? "HCP" : "CHSP")} - {detail}";
                }

                // Reached with showMatchDetail false, when neither the plan flag nor any case
                // applied.
                if (!meetsCriteria)
                {
                    return "CHSP";
                }

                return "HCP";
            }

            // Reached only when the assessment is null, whatever the value of showMatchDetail.
            return string.Empty;
        }

        /// <summary>
        /// Repeats the null check and then requires the five answers that CanCalculateIATOutcome
        /// checks.
        /// </summary>
        private bool CanCalculateIATClassification(IATReferralModel referral)
        {
            if (referral?.Assessment?.Assessment == null)
            {
                return false;
            }

            return CanCalculateIATOutcome(referral);
        }

        /// <summary>
        /// Returns an empty string, logging a warning, when there is no assessment. Because the
        /// guard runs before CalculateIATOutcome, a referral with an active plan but a missing
        /// required answer also gives an empty string here, logged at debug level, instead of
        /// "HCP". Otherwise it returns the bare label, since showMatchDetail keeps its default of
        /// false.
        /// </summary>
        public override string CalculateIATClassification(IATReferralModel referral)
        {
            if (referral?.Assessment?.Assessment == null)
            {
                Logger.Warn($"Attempt to calc IAT classification, but no assessment data");
                return string.Empty;
            }

            if (!CanCalculateIATClassification(referral))
            {
                Logger.Debug($"Attempted to calc IAT classification, can calc reported false");
                return string.Empty;
            }

            return CalculateIATOutcome(referral);
        }
    }
}
