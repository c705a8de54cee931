using Toolbox.Mobile.Assessments.Extensions;
using Toolbox.Mobile.Assessments.Model.Assessments;
using Toolbox.Mobile.Assessments.Model.Referrals;
using Toolbox.Mobile.Core.Log.Loggers;
using Toolbox.Mobile.Services.Models.Assessments;

namespace Toolbox.Mobile.Assessments.AlgorithmProcessors.V11;

/// <summary>
/// Processor for IAT Classification, for V11.x
/// </summary>
public class IATClassificationAlgorithmProcessor : IATClassificationAlgorithmProcessorBase
{
	/// <summary>
	/// IAT V11.x courses do not have RCP prompts
	/// </summary>
	/// <param name="referral"></param>
	/// <returns></returns>
	public override bool CalculateRCPPrompt(IATReferralModel referral)
	{
		// IAT v11 Version does not have RCP prompt
		return false;
	}

	public override void LoadPrompts(EpisodeAssessmentModel model, AssessmentServiceModel assessment)
	{
		// IAT v11 Version has no prompts
	}

	/// <summary>
	/// Can we calculate IAT Classification
	/// </summary>
	/// <param name="referral"></param>
	/// <returns></returns>
	public override bool CanCalculateIATOutcome(IATReferralModel referral)
	{
		return CanCalculateIATClassification(referral);
	}

	/// <summary>
	/// Calculate IAT outcome
	/// </summary>
	/// <param name="referral"></param>
	/// <param name="showMatchDetail"></param>
	/// <returns></returns>
	public override string CalculateIATOutcome(IATReferralModel referral, bool showMatchDetail = false)
	{
		// IAT Form 11 does not have a classification match detail. It has other columns to investigate
		return CalculateIATClassification(referral);
	}

	/// <summary>
	/// Determine if we are able to calculate an IAT Classification, the referral answers need to be loaded aand scores calculated
	/// </summary>
	/// <param name="referral"></param>
	/// <returns></returns>
	private bool CanCalculateIATClassification(IATReferralModel referral)
	{
		// A null anywhere along the referral chain gives false rather than an exception.
		if (referral?.Assessment?.Assessment is null) return false;

		var scores = new AssessmentScores(referral.Assessment.Assessment);

		return scores.CanCalculateAllScores();
	}

	/// <summary>
	/// Calculate the IAT Classification value for a referral (data-driven CH/SaH classification).
	/// V11 doesn't have a data-driven classification so override and call the algorithm Version.
	/// </summary>
	/// <param name="referral"></param>
	/// <returns></returns>
	public override string CalculateIATClassification(IATReferralModel referral)
	{
		var assessment = referral?.Assessment?.Assessment;
		if (assessment is null)
		{
			Logger.Warn(
				"Attempt to calc IAT classification, but no assessment data"
			);
			// An empty string is the "no classification" result. Callers get the same value for
			// missing data, a failed calculability check and no band match.
			return string.Empty;
		}

		// A non-empty result from the base calculation is returned as is; the score-band rules
		// below run only when it comes back empty.
		var classification = base.CalculateIATClassification(referral);
		if (!string.IsNullOrEmpty(classification))
			return classification;

		// This check runs after the base call, so a base result is still returned for a referral
		// that CanCalculateIATOutcome would report false for.
		if (!CanCalculateIATClassification(referral))
		{
			Logger.Debug(
				"Attempted to calc IAT classification, can calc reported false"
			);
			return string.Empty;
		}

		var scores = new AssessmentScores(assessment);
		var weighted = new ComplexityCalculator(scores);
		return CalculateIATClassification(scores, weighted);
	}

	/// <summary>
	/// Cast IAssessmentScores to AssessmentScore
	/// </summary>
	/// <param name="scores"></param>
	/// <param name="complexityCalculator"></param>
	/// <returns></returns>
	public override string CalculateIATClassification(IAssessmentScores scores, IComplexityCalculator complexityCalculator)
	{
		return CalculateIATClassification(scores as AssessmentScores, complexityCalculator as ComplexityCalculator);
	}

	private string CalculateIATClassification(AssessmentScores? score, ComplexityCalculator? complexity)
	{
		// Calls the implementation found in the V11.CalculateClassification.xslx workingpapers
		Logger.Debug("Classification calc scores");
		Logger.Debug(score.ToString);

		// This follows the logic in the Excel spreadsheet, of calculating columns counting their total values which is used to reference the appropriate row.

		if (score.CognitiveScore == 0 &&
			score.OarisScore == 14 &&
			score.BarthelScore == 20 &&
			score.FrailScore == 0 &&
			score.Phq == 0
		)
		{
			// Only this exact combination of all five scores is rejected. It is tested before any
			// band, so it wins even where Functional and NeedsMet would fall inside one.
			Logger.Debug(
			"Classification outcome: Rejection, case 1"
			);
			return "Ineligible for CHSP/SaH";
		}

		/// Calculate weighted complexity factors
		Logger.Debug("Classification weighted factors");
		// The rules below are first-match. Functional picks a band (42-48, 35-41, 30-34, 25-29,
		// 0-24). Within that band, NeedsMet picks a split, and each split is paired with one
		// complexity factor. False gives that split's outcome and true gives the next outcome in
		// the sequence. For example, Functional 27 and NeedsMet 30 give "SaH Classification 3"
		// with Factor7 false and "SaH Classification 4" with Factor7 true.
		Logger.Debug(complexity.ToString);

		// From Working Paper V11.CalculateClassification.xlsx, lines 124-363, where G,H,I is the lookup from scores, J,K,L is the lookup from complexity
		// 1 CHSP - G,H,I + J,K,L conditions for returning "CHSP"
		if (score.Functional.Between(42, 48) &&
			score.NeedsMet.Between(35, 36) &&
			complexity.Factor1 == false
		)
		{
			Logger.Debug(
			"Classification outcome: CHSP 1, case 1"
			);
			return "CHSP";
		}
		//2 CHSP - G,H,I + J,K,L conditions for returning "CHSP"
		if (score.Functional.Between(42, 48))
		{

			//2 CHSP - G,H,I + J,K,L conditions for returning "CHSP"
			if (score.NeedsMet.Between(35, 36) &&
				complexity.Factor1 == true
			)
			{
				Logger.Debug(
					"Classification outcome: CHSP 2, case 1"
			);
				return "CHSP";
			}

			//2 CHSP - G,H,I + J,K,L conditions for returning "CHSP"
			if (score.NeedsMet.Between(0, 34) &&
				complexity.Factor2 == false
			)
			{
				Logger.Debug(
					"Classification outcome: CHSP 2, case 2"
		);
				return "CHSP";
			}
		}

		//3 CHSP - G,H,I + J,K,L conditions for returning "CHSP"
		if (score.Functional.Between(42, 48) &&
			score.NeedsMet.Between(0, 34) &&
			complexity.Factor2 == true
		)
		{
			Logger.Debug(
				"Classification outcome: CHSP 3, case 1"
		);
			return "CHSP";
		}

		//3 CHSP - G,H,I + J,K,L conditions for returning "CHSP"
		if (score.Functional.Between(35, 41) &&
			score.NeedsMet.Between(31, 36) &&
			complexity.Factor3 == false
		)
		{
			Logger.Debug(
				"Classification outcome: CHSP 3, case 2"
		);
			return "CHSP";
		}

		//4 CHSP - G,H,I + J,K,L conditions for returning "CHSP"
		if (score.Functional.Between(35, 41) &&
			score.NeedsMet.Between(31, 36) &&
			complexity.Factor3 == true
		)
		{
			Logger.Debug(
				"Classification outcome: CHSP 4, case 1"
		);
			// Factor1 to Factor3 never change the outcome: those splits return "CHSP" either way.
			// Factor4 is the first factor that moves a result into SaH.
			return "CHSP";
		}

		//4 CHSP - G,H,I + J,K,L conditions for returning "CHSP"
		if (score.Functional.Between(35, 41) &&
			score.NeedsMet.Between(0, 30) &&
			complexity.Factor4 == false
		)
		{
			Logger.Debug(
				"Classification outcome: CHSP 4, case 2"
		);
			return "CHSP";
		}

		//1 SaH - G,H,I + J,K,L conditions for returning "SaH Classification 1"
		if (score.Functional.Between(35, 41) &&
			score.NeedsMet.Between(0, 30) &&
			complexity.Factor4 == true
		)
		{
			Logger.Debug(
				"Classification outcome: SaH 1, case 1"
		);
			return "SaH Classification 1";
		}

		//1 SaH - G,H,I + J,K,L conditions for returning "SaH Classification 1"
		if (score.Functional.Between(30, 34) &&
			score.NeedsMet.Between(30, 36) &&
			complexity.Factor5 == false
		)
		{
			Logger.Debug(
				"Classification outcome: SaH 1, case 2"
		);
			return "SaH Classification 1";
		}

		//2 SaH - G,H,I + J,K,L conditions for returning "SaH Classification 2"
		if (score.Functional.Between(30, 34) &&
			score.NeedsMet.Between(30, 36) &&
			complexity.Factor5 == true
		)
		{
			Logger.Debug(
				"Classification outcome: SaH 2, case 1"
		);
			return "SaH Classification 2";
		}

		//2 SaH - G,H,I + J,K,L conditions for returning "SaH Classification 2"
		if (score.Functional.Between(30, 34) &&
			score.NeedsMet.Between(0, 29) &&
			complexity.Factor6 == false
		)
		{
			Logger.Debug(
				"Classification outcome: SaH 2, case 2"
		);
			return "SaH Classification 2";
		}

		//3 SaH - G,H,I + J,K,L conditions for returning "SaH Classification 3"
		if (score.Functional.Between(30, 34) &&
			score.NeedsMet.Between(0, 29) &&
			complexity.Factor6 == true
		)
		{
			Logger.Debug(
				"Classification outcome: SaH 3, case 1"
		);
			return "SaH Classification 3";
		}

		//3 SaH - G,H,I + J,K,L conditions for returning "SaH Classification 3"
		if (score.Functional.Between(25, 29) &&
			score.NeedsMet.Between(28, 36) &&
			complexity.Factor7 == false
		)
		{
			Logger.Debug(
				"Classification outcome: SaH 3, case 2"
		);
			return "SaH Classification 3";
		}

		//4 SaH - G,H,I + J,K,L conditions for returning "SaH Classification 4"
		if (score.Functional.Between(25, 29) &&
			score.NeedsMet.Between(28, 36) &&
			complexity.Factor7 == true
		)
		{
			Logger.Debug(
				"Classification outcome: SaH 4, case 1"
		);
			return "SaH Classification 4";
		}

		//4 SaH - G,H,I + J,K,L conditions for returning "SaH Classification 4"
		if (score.Functional.Between(25, 29) &&
			score.NeedsMet.Between(0, 27) &&
			complexity.Factor8 == false
		)
		{
			Logger.Debug(
				"Classification outcome: SaH 4, case 2"
		);
			return "SaH Classification 4";
		}

		//5 SaH - G,H,I + J,K,L conditions for returning "SaH Classification 5"
		if (score.Functional.Between(25, 29) &&
			score.NeedsMet.Between(0, 27) &&
			complexity.Factor8 == true
		)
		{
			Logger.Debug(
				"Classification outcome: SaH 5, case 1"
		);
			return "SaH Classification 5";
		}

		//5 SaH - G,H,I + J,K,L conditions for returning "SaH Classification 5"
		if (score.Functional.Between(0, 24) &&
			score.NeedsMet.Between(29, 36) &&
			complexity.Factor9 == false
		)
		{
			Logger.Debug(
				"Classification outcome: SaH 5, case 2"
		);
			return "SaH Classification 5";
		}
		//6 SaH - G,H,I + J,K,L conditions for returning "SaH Classification 6"
		if (score.Functional.Between(0, 24) &&
			score.NeedsMet.Between(29, 36) &&
			complexity.Factor9 == true
		)
		{
			Logger.Debug(
				"Classification outcome: SaH 6, case 1"
		);
			return "SaH Classification 6";
		}

		//6 SaH - G,H,I + J,K,L conditions for returning "SaH Classification 6"
		if (score.Functional.Between(0, 24) &&
			score.NeedsMet.Between(23, 28) &&
			complexity.Factor10 == false
		)
		{
			// For Functional 0-24, NeedsMet is split three ways (29-36, 23-28, 0-22), which is how
			// this band reaches SaH Classification 8.
			Logger.Debug(
				"Classification outcome: SaH 6, case 2"
		);
			return "SaH Classification 6";
		}

		//7 SaH - G,H,I + J,K,L conditions for returning "SaH Classification 7"
		if (score.Functional.Between(0, 24) &&
			score.NeedsMet.Between(23, 28) &&
			complexity.Factor10 == true
		)
		{
			Logger.Debug(
				"Classification outcome: SaH 7, case 1"
		);
			return "SaH Classification 7";
		}

		//7 SaH - G,H,I + J,K,L conditions for returning "SaH Classification 7"
		if (score.Functional.Between(0, 24) &&
			score.NeedsMet.Between(0, 22) &&
			complexity.Factor11 == false
		)
		{
			Logger.Debug(
				"Classification outcome: SaH 7, case 2"
		);
			return "SaH Classification 7";
		}

		//8 SaH - G,H,I + J,K,L conditions for returning "SaH Classification 8"
		if (score.Functional.Between(0, 24) &&
			score.NeedsMet.Between(0, 22) &&
			complexity.Factor11 == true
		)
		{
			Logger.Debug(
				"Classification outcome: SaH 8, case 1"
		);
			return "SaH Classification 8";
		}

		// Should never get here as this means no match in the logic above, so perhaps indication of a software defect
		Logger.Debug("No CHCP or SaH classification matching given assessment answers.");
		// Reached when no band matched, for example a Functional score above 48 or a NeedsMet
		// score above 36.
		return string.Empty;
	}
}
