/*
 * Decides an IAT classification for a referral (CHSP, a numbered SaH classification, "Ineligible
 * for CHSP/SaH", or an empty string when none applies) and whether an RCP prompt should be raised.
 * The public overrides check for missing assessment data, build AssessmentScores (with
 * ComplexityCalculator or GoalScores) from the referral's inner assessment model, and then pass
 * the work to private calculators. The RCP prompt first needs a weighted linear score to reach a
 * threshold. It then looks at the referral's taken outcome, any finalised episode assessments, and
 * the recorded global classification and approval dates. LoadPrompts does not recompute anything;
 * it restores the prompt flags from stored IAT attributes.
 */
using System;
using System.Linq;

using Toolbox.Mobile.Assessments.Extensions;
using Toolbox.Mobile.Assessments.Model.Assessments;
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Model.Referrals;
using Toolbox.Mobile.Core.Common;
using Toolbox.Mobile.Core.Log;
using Toolbox.Mobile.Core.Log.Loggers;
using Toolbox.Mobile.Services.Models.Assessments;

namespace Toolbox.Mobile.Assessments.AlgorithmProcessors.V12;

/// <summary>
/// Adds the V12 rules on top of IATClassificationAlgorithmProcessorBase; the private helpers below
/// are reached only through the public overrides in this class.
/// </summary>
public class IATClassificationAlgorithmProcessor : IATClassificationAlgorithmProcessorBase
{
    /// <summary>
    /// Gives false for a referral without assessment data; otherwise the answer depends on whether
    /// every score can be computed.
    /// </summary>
    public override bool CanCalculateIATOutcome(IATReferralModel referral)
    {
        return CanCalculateIATClassification(referral);
    }

    /// <summary>
    /// Returns the same string as CalculateIATClassification(referral), so an empty string here
    /// means no classification was reached.
    /// </summary>
    public override string CalculateIATOutcome(IATReferralModel referral, bool showMatchDetail = false)
    {
        return CalculateIATClassification(referral);
    }

    /// <summary>
    /// Returns false when the referral, its assessment wrapper or the inner assessment model is
    /// missing, so the private overload can rely on referral.Assessment.Assessment being non-null.
    /// </summary>
    public override bool CalculateRCPPrompt(IATReferralModel referral)
    {
        var assessmentModel = referral?.Assessment?.Assessment;
        if (assessmentModel == null)
        {
            return false;
        }

        // The support plan and its goals may be absent, in which case goalsModel is null and is
        // handed to GoalScores as is.
        var goalsModel = referral.Assessment.SupportPlan?.GoalsAndRecommendations;
        var scores = new AssessmentScores(assessmentModel);
        var goalScores = new GoalScores(goalsModel);

        return CalculateRCPPrompt(scores, goalScores, referral);
    }

    /// <summary>
    /// Sets the four prompt flags from attributes stored on a saved assessment; with no model there
    /// is nothing to set.
    /// </summary>
    public override void LoadPrompts(EpisodeAssessmentModel model, AssessmentServiceModel assessment)
    {
        if (model == null)
        {
            return;
        }

        // A flag is true only when some attribute has exactly this question text and the answer
        // "Yes". A null assessment, a null attribute list or no match all give false. String
        // equality is case-sensitive, so "yes" does not count.
        model.RCPPromptFlag = assessment?.IATAttributes?.FirstOrDefault(a => a.QuestionText == "RCP Prompt" && a.Answer == "Yes") != null;
        model.ATOngoingPromptFlag = assessment?.IATAttributes?.FirstOrDefault(a => a.QuestionText == "AT Ongoing Prompt" && a.Answer == "Yes") != null;
        model.ATShortTermPromptFlag = assessment?.IATAttributes?.FirstOrDefault(a => a.QuestionText == "AT Short-term Prompt" && a.Answer == "Yes") != null;
        model.HMShortTermPromptFlag = assessment?.IATAttributes?.FirstOrDefault(a => a.QuestionText == "HM Short-term Prompt" && a.Answer == "Yes") != null;
    }

    /// <summary>
    /// Works in two stages. The weighted score from RcpOutcomeCalculator must pass first; if it
    /// fails, the method returns false without checking anything else. After that, the first of
    /// five cases that matches returns true, in the order written. Expects
    /// referral.Assessment.Assessment to be non-null, which the public overload checks.
    /// </summary>
    private bool CalculateRCPPrompt(AssessmentScores scores, GoalScores goalScores, IATReferralModel referral)
    {
        bool rcpOutcome = RcpOutcomeCalculator(scores, goalScores);
        Logger.Debug($"CalculateRCPPrompt: rcpOutcome:{rcpOutcome}",nameof(CalculateRCPPrompt));        

        if (rcpOutcome)
        {
            // Missing summaries or answers become empty collections, so the Any, Where and
            // FirstOrDefault calls below see no items instead of null.
            var episodeAssessments = referral.Assessment?.SupportPlanSummary?.Assessments ?? [];
            var episodeAnswers = referral.Assessment?.Assessment.Answers ?? [];
            // A single finalised assessment in the episode blocks cases 1 to 3; only the
            // recorded-answer checks from case 4 on can still return true.
            bool hasReadOnlyEpisodeAssessments = episodeAssessments.Any(a => a.IsFinalised);
            var takenClassification = referral.GetIATOutcome();
            // The SaH and ineligible outcomes are matched by prefix, so every "SaH Classification
            // n" from CalculateIATClassification is recognised. CHSP needs an exact match. A null
            // outcome leaves all three false.
            bool takenSaHOutcome = takenClassification?.StartsWith("SaH Classification") ?? false;
            bool takenCHSPOutcome = takenClassification == "CHSP";
            bool takenSaHnCHSPOutcome = takenClassification?.StartsWith("Ineligible for CHSP/SaH") ?? false;

            bool isEndOfLifePathway = referral.IsEndOfLifePathway;

            // Case 1 adds the end-of-life check to the conditions of case 2, so any referral it
            // accepts would also pass case 2.
            if (!isEndOfLifePathway &&
                !hasReadOnlyEpisodeAssessments &&
                (takenSaHOutcome || takenCHSPOutcome))
            {
                Logger.Debug("CalculateRCPPrompt: case1",nameof(CalculateRCPPrompt));
                return true;
            }

            if (!hasReadOnlyEpisodeAssessments && (takenSaHOutcome || takenCHSPOutcome))
            {
                Logger.Debug("CalculateRCPPrompt: case2",nameof(CalculateRCPPrompt));
                return true;
            }

            // Case 3 covers the ineligible outcome, again only when no episode assessment is
            // finalised.
            if (!hasReadOnlyEpisodeAssessments && takenSaHnCHSPOutcome)
            {
                Logger.Debug("CalculateRCPPrompt: case3",nameof(CalculateRCPPrompt));
                return true;
            }

            // Collects every answer to the global classification control, so several recorded
            // selections can be counted below.
            var globalClassificationSelection = episodeAnswers
                .Where(a => a.ControlId == "global_Classification")
                .Select(a => a.AnswerValue)
                .ToArray();

            // Case 4: any recorded CHSP selection returns true, whether or not assessments are
            // finalised.
            if (globalClassificationSelection.Any(c => c == "CHSP"))
            {
                Logger.Debug("CalculateRCPPrompt: case4",nameof(CalculateRCPPrompt));
                return true;
            }
            else
            {
                // Each approval date comes from the first matching answer; a missing answer passes
                // null to the parser. If either date ends up null, case 5 is skipped and the
                // method returns false.
                DateTimeOffset? cessationDate =
                    DatetimeHelper.ParseDateTimeOffset(episodeAnswers
                        .FirstOrDefault(a => a.ControlId == "global_ApprovalCessationDate_Dte")?.AnswerValue);

                DateTimeOffset? commencementDate =
                    DatetimeHelper.ParseDateTimeOffset(episodeAnswers
                        .FirstOrDefault(a => a.ControlId == "global_ApprovalCommencementDate_Dte")?.AnswerValue);

                Logger.Debug($"CalculateRCPPrompt: case5 cessationDate:{cessationDate} commencementDate:{commencementDate}",nameof(CalculateRCPPrompt));
                if (commencementDate != null && cessationDate != null)
                {
                    // hasRCP is a count, not a flag: it holds the number of recorded restorative
                    // care pathway selections and is compared against 2 below.
                    bool hasEoL = globalClassificationSelection.Any(c => c == "SAH End-Of-Life");
                    int hasRCP = globalClassificationSelection.Count(c => c == "SaH Restorative Care Pathway");

                    // Examples for the time check: with cessation two months ago the first clause
                    // holds; with commencement one month ago and cessation in six months the
                    // second holds; with cessation in two months and commencement still ahead the
                    // third holds.
                    var currentDate = DatetimeHelper.GetCurrentDateTimeOffsetDate;
                    // Each clause can pass on its own: cessation within the last 12 months, today
                    // strictly between commencement and cessation, or cessation within the next 3
                    // months. Both dates are known to be non-null here.
                    bool timeSensitive = (cessationDate >= currentDate.AddMonths(-12) && cessationDate <= currentDate) ||
                                         (commencementDate < currentDate && currentDate < cessationDate) ||
                                         (currentDate.AddMonths(3) >= cessationDate && cessationDate >= currentDate);
                    
                    Logger.Debug($"CalculateRCPPrompt: hasEoL:{hasEoL}, hasRCP:{hasRCP}, timeSensitive:{timeSensitive}",nameof(CalculateRCPPrompt));        
                    // Case 5 needs a time-sensitive approval window plus either an end-of-life
                    // selection or at most two RCP selections, zero included. For example, one RCP
                    // selection with cessation last month returns true. Three RCP selections and
                    // no end-of-life selection return false whatever the dates.
                    if (((hasEoL || hasRCP <= 2) && timeSensitive))
                    {
                        Logger.Debug("CalculateRCPPrompt: case 5",nameof(CalculateRCPPrompt));
                        return true;
                    }
                }
            }
        }

        Logger.Debug("CalculateRCPPrompt: RCPPrompt false",nameof(CalculateRCPPrompt));        
        return false;
    }

    /// <summary>
    /// Requires the inner assessment model and leaves the rest to
    /// AssessmentScores.CanCalculateAllScores.
    /// </summary>
    private bool CanCalculateIATClassification(IATReferralModel referral)
    {
        if (referral?.Assessment?.Assessment == null)
        {
            return false;
        }

        var scores = new AssessmentScores(referral.Assessment.Assessment);
        return scores.CanCalculateAllScores();
    }

    /// <summary>
    /// Checks run in a fixed order: missing assessment data, then any non-empty outcome from the
    /// base class, then whether all scores can be computed, and only then the score bands. Every
    /// failure path returns string.Empty, so callers never get null from this method.
    /// </summary>
    public override string CalculateIATClassification(IATReferralModel referral)
    {
        var assessmentModel = referral?.Assessment?.Assessment;
        if (assessmentModel == null)
        {
            Logger.Warn("Attempt to calc IAT classification, but no assessment data",nameof(CalculateIATClassification));
            return string.Empty;
        }

        // A non-empty result from the base class takes precedence and skips the V12 score bands
        // entirely.
        var outcome = base.CalculateIATClassification(referral);
        if (!string.IsNullOrEmpty(outcome))
        {
            return outcome;
        }

        if (!CanCalculateIATClassification(referral))
        {
            Logger.Debug("Attempted to calc IAT classification, can calc reported false",nameof(CalculateIATClassification));
            return string.Empty;
        }

        var scores = new AssessmentScores(assessmentModel);

        var complexity = new ComplexityCalculator(scores);

        return CalculateIATClassification(scores, complexity);
    }

    /// <summary>
    /// The as casts turn any other IAssessmentScores or IComplexityCalculator implementation into
    /// null, so callers must pass the concrete AssessmentScores and ComplexityCalculator types.
    /// </summary>
    public override string CalculateIATClassification(IAssessmentScores scores, IComplexityCalculator complexityCalculator)
    {
        return CalculateIATClassification(scores as AssessmentScores, complexityCalculator as ComplexityCalculator);
    }

    /// <summary>
    /// The first match wins. One exact score combination is checked first, then five Functional
    /// bands are walked from highest (42 to 48) to lowest (0 to 24). Each band splits NeedsMet into
    /// two ranges, or three in the lowest band, and each range uses its own complexity factor,
    /// Factor1 to Factor11 in order. Scores that fit no band fall through to an empty string.
    /// </summary>
    private string CalculateIATClassification(AssessmentScores score, ComplexityCalculator complexity)
    {
        Logger.Debug("Classification calc scores",nameof(CalculateIATClassification));        
        Logger.Debug(score.ToString,nameof(CalculateIATClassification));        
        // Only this exact combination of five scores is rejected outright; every other combination
        // goes on to the bands.
        if (score.CognitiveScore == 0 && score.OarisScore == 14 && score.BarthelScore == 20 &&
            score.FrailScore == 0 && score.Phq == 0)
        {
            Logger.Debug("Classification outcome: Rejection, case 1",nameof(CalculateIATClassification));
            return "Ineligible for CHSP/SaH";
        }

        Logger.Debug("Classification weighted factors",nameof(CalculateIATClassification));
        Logger.Debug(complexity.ToString, nameof(CalculateIATClassification));
        // In the 42 to 48 band, both NeedsMet ranges give CHSP whether the factor is set or not;
        // the factor only changes the logged case label.
        if (score.Functional.Between(42, 48) && score.NeedsMet.Between(35, 36) && !complexity.Factor1)
        {
            Logger.Debug("Classification outcome: CHSP 1, case 1",nameof(CalculateIATClassification));
            return "CHSP";
        }

        if (score.Functional.Between(42, 48) &&
            score.NeedsMet.Between(35, 36) &&
            complexity.Factor1)
        {
            Logger.Debug("Classification outcome: CHSP 2, case 1",nameof(CalculateIATClassification));
            return "CHSP";
        }

        if (score.Functional.Between(42, 48) &&
            score.NeedsMet.Between(0, 34) &&
            !complexity.Factor2)
        {
            Logger.Debug("Classification outcome: CHSP 2, case 2",nameof(CalculateIATClassification));
            return "CHSP";
        }

        if (score.Functional.Between(42, 48) &&
            score.NeedsMet.Between(0, 34) &&
            complexity.Factor2)
        {
            Logger.Debug("Classification outcome: CHSP 3, case 1",nameof(CalculateIATClassification));
            return "CHSP";
        }

        if (score.Functional.Between(35, 41) &&
            score.NeedsMet.Between(31, 36) &&
            !complexity.Factor3)
        {
            Logger.Debug("Classification outcome: CHSP 3, case 2",nameof(CalculateIATClassification));
            return "CHSP";
        }

        if (score.Functional.Between(35, 41) &&
            score.NeedsMet.Between(31, 36) &&
            complexity.Factor3)
        {
            Logger.Debug("Classification outcome: CHSP 4, case 1",nameof(CalculateIATClassification));
            return "CHSP";
        }

        // From here a set factor can raise the result by one level. In the 35 to 41 band, a
        // NeedsMet of 0 to 30 gives CHSP without Factor4 and SaH Classification 1 with it. For
        // example, Functional 38 and NeedsMet 20 with Factor4 set returns SaH Classification 1.
        if (score.Functional.Between(35, 41) &&
            score.NeedsMet.Between(0, 30) &&
            !complexity.Factor4)
        {
            Logger.Debug("Classification outcome: CHSP 4, case 2",nameof(CalculateIATClassification));
            return "CHSP";
        }

        if (score.Functional.Between(35, 41) &&
            score.NeedsMet.Between(0, 30) &&
            complexity.Factor4)
        {
            Logger.Debug("Classification outcome: SaH 1, case 1",nameof(CalculateIATClassification));
            return "SaH Classification 1";
        }

        // In the 30 to 34 band, a lower NeedsMet range or a set factor raises the SaH level;
        // Functional 32 and NeedsMet 25 with Factor6 set returns SaH Classification 3.
        if (score.Functional.Between(30, 34) &&
            score.NeedsMet.Between(30, 36) &&
            !complexity.Factor5)
        {
            Logger.Debug("Classification outcome: SaH 1, case 2",nameof(CalculateIATClassification));
            return "SaH Classification 1";
        }

        if (score.Functional.Between(30, 34) &&
            score.NeedsMet.Between(30, 36) &&
            complexity.Factor5)
        {
            Logger.Debug("Classification outcome: SaH 2, case 1",nameof(CalculateIATClassification));
            return "SaH Classification 2";
        }

        if (score.Functional.Between(30, 34) &&
            score.NeedsMet.Between(0, 29) &&
            !complexity.Factor6)
        {
            Logger.Debug("Classification outcome: SaH 2, case 2",nameof(CalculateIATClassification));
            return "SaH Classification 2";
        }

        if (score.Functional.Between(30, 34) &&
            score.NeedsMet.Between(0, 29) &&
            complexity.Factor6)
        {
            Logger.Debug("Classification outcome: SaH 3, case 1",nameof(CalculateIATClassification));
            return "SaH Classification 3";
        }

        if (score.Functional.Between(25, 29) &&
            score.NeedsMet.Between(28, 36) &&
            !complexity.Factor7)
        {
            Logger.Debug("Classification outcome: SaH 3, case 2",nameof(CalculateIATClassification));
            return "SaH Classification 3";
        }

        if (score.Functional.Between(25, 29) &&
            score.NeedsMet.Between(28, 36) &&
            complexity.Factor7)
        {
            Logger.Debug("Classification outcome: SaH 4, case 1",nameof(CalculateIATClassification));
            return "SaH Classification 4";
        }

        if (score.Functional.Between(25, 29) &&
            score.NeedsMet.Between(0, 27) &&
            !complexity.Factor8)
        {
            Logger.Debug("Classification outcome: SaH 4, case 2",nameof(CalculateIATClassification));
            return "SaH Classification 4";
        }

        if (score.Functional.Between(25, 29) &&
            score.NeedsMet.Between(0, 27) &&
            complexity.Factor8)
        {
            Logger.Debug("Classification outcome: SaH 5, case 1",nameof(CalculateIATClassification));
            return "SaH Classification 5";
        }

        // The lowest band has three NeedsMet ranges and reaches SaH Classification 8 when NeedsMet
        // is 0 to 22 and Factor11 is set.
        if (score.Functional.Between(0, 24) &&
            score.NeedsMet.Between(29, 36) &&
            !complexity.Factor9)
        {
            Logger.Debug("Classification outcome: SaH 5, case 2",nameof(CalculateIATClassification));            
            return "SaH Classification 5";
        }

        if (score.Functional.Between(0, 24) &&
            score.NeedsMet.Between(29, 36) &&
            complexity.Factor9)
        {
            Logger.Debug("Classification outcome: SaH 6, case 1",nameof(CalculateIATClassification));            
            return "SaH Classification 6";
        }

        if (score.Functional.Between(0, 24) &&
            score.NeedsMet.Between(23, 28) &&
            !complexity.Factor10)
        {
            Logger.Debug("Classification outcome: SaH 6, case 2",nameof(CalculateIATClassification));            
            return "SaH Classification 6";
        }

        if (score.Functional.Between(0, 24) &&
            score.NeedsMet.Between(23, 28) &&
            complexity.Factor10)
        {
            Logger.Debug("Classification outcome: SaH 7, case 1",nameof(CalculateIATClassification));            
            return "SaH Classification 7";
        }

        if (score.Functional.Between(0, 24) &&
            score.NeedsMet.Between(0, 22) &&
            !complexity.Factor11)
        {
            Logger.Debug("Classification outcome: SaH 7, case 2",nameof(CalculateIATClassification));            
            return "SaH Classification 7";
        }

        if (score.Functional.Between(0, 24) &&
            score.NeedsMet.Between(0, 22) &&
            complexity.Factor11)
        {
            Logger.Debug("Classification outcome: SaH 8, case 1",nameof(CalculateIATClassification));            
            return "SaH Classification 8";
        }

        // Reached when the scores fit no band, for example Functional above 48 or NeedsMet above
        // 36. The empty string matches what the public overload returns for missing data.
        Logger.Debug("No CHCP or SaH classification matching given assessment answers.",nameof(CalculateIATClassification));        
        return string.Empty;
    }

    
    /// <summary>
    /// Computes a linear score, a fixed intercept plus each input times its coefficient, and
    /// compares it with 0.655. Positive coefficients push the result towards true and negative ones
    /// away from it.
    /// </summary>
    private bool RcpOutcomeCalculator(AssessmentScores scores, GoalScores goalScores)
    {
        // With every input at zero the score is just this intercept, 0.21991708, which is below
        // the threshold, so the result is false. Setting only FocusRegainFunction to 1 gives
        // 0.21991708 + 1.00077627 = 1.22069335, which passes.
        double pe001Outcome = 0.21991708;
        pe001Outcome += 0.54963685 * scores.BarthelIndependent;
        pe001Outcome += -1.30013639 * scores.BarthelDependent;
        pe001Outcome += -4.58518278 * scores.BarthelVeryDependent;
        pe001Outcome += -0.32671031 * scores.BathIndicator;
        pe001Outcome += -0.19738755 * scores.BodyPainDaily;
        pe001Outcome += -0.35907822 * scores.CognitiveScore;
        pe001Outcome += -0.08349699 * scores.DifficultyWalking;
        pe001Outcome += 0.2170875 * scores.DriveVehicle;
        pe001Outcome += -0.18879388 * scores.FeelTired;
        pe001Outcome += 0.03318099 * scores.FrailtyPreFrail;
        pe001Outcome += -0.18972924 * scores.FrailtyRobust;
        pe001Outcome += 0.20727806 * scores.GetToPlaces;
        pe001Outcome += -0.1517144 * goalScores.FocusDecliningFunctionIndicator;
        pe001Outcome += -1.24705955 * goalScores.FocusReceiveCare;
        pe001Outcome += 1.00077627 * goalScores.FocusRegainFunction;
        pe001Outcome += -1.13392995 * goalScores.DomainCognitiveFunction;
        pe001Outcome += 0.52301432 * goalScores.DomainHomeAndPersonalSafety;
        pe001Outcome += 0.01004952 * goalScores.DomainPhysicalFunction;
        pe001Outcome += -0.35074449 * scores.HomeGardenSafety;
        pe001Outcome += 0.97796425 * scores.KeyTriggerCircumstancesAcute;
        pe001Outcome += 0.01459307 * scores.PrepareMeals;
        pe001Outcome += -0.16838396 * scores.ShoppingIndicator;
        pe001Outcome += 0.38645547 * scores.SlipTripOrFall;
        pe001Outcome += 0.09974215 * scores.BladderContinence;
        pe001Outcome += 0.19236022 * scores.BowelsContinence;
        pe001Outcome += -0.45469756 * scores.TransferIndictor;
        pe001Outcome += 0.80014156 * scores.UndertakeHouseWork;
        pe001Outcome += -0.19475827 * scores.UnintentionalWeighLoss;
        pe001Outcome += -0.47231721 * scores.UseToilet;

        Logger.Debug($"RcpOutcomeCalculator, pe001Outcome:{pe001Outcome}",nameof(RcpOutcomeCalculator));            
        // The threshold is inclusive: a score of exactly 0.655 returns true.
        return pe001Outcome >= 0.655;
    }
}
