using Toolbox.Mobile.Assessments.Extensions;
using Toolbox.Mobile.Assessments.Model.Assessments;

namespace Toolbox.Mobile.Assessments.AlgorithmProcessors;

/// <summary>
/// The scores an assessment's answers give to the IAT classification and to the RCP prompt. Each
/// score is the score of one answer, found by the question title or server id that
/// <see cref="Questions"/> names for it; titles and server ids that V10 already reads are reused.
/// The code names the scores but gives no rule for them, so each takes the plainest reading of its
/// name: a sum question's score for the classification scores, and for the regression's
/// indicators the score of the one question they name (1 for a yes), 0 when unanswered. The bands
/// are read on the scales the names suggest: Barthel 0–20 (independent 20, dependent 10–14, very
/// dependent 0–9, 15–19 the band of no indicator) and FRAIL 0–5 (robust 0, pre-frail 1–2).
/// </summary>
public class AssessmentScores : IAssessmentScores
{
    /// <summary>
    /// The question of each score: the one place the mapping is kept.
    /// </summary>
    private static readonly Dictionary<string, string> Questions = new()
    {
        // Read by the classification: all must be answered (see CanCalculateAllScores).
        [nameof(Functional)] = "FUN.FunctionalSum",
        [nameof(NeedsMet)] = "FUN.NeedsMetSum",
        [nameof(OarisScore)] = "FUN.OarsIadlSum",
        [nameof(BarthelScore)] = "FUN.BarthelSum",
        [nameof(CognitiveScore)] = "PPHF.CognitionSum",
        [nameof(FrailScore)] = "PPHF.FrailSum",
        [nameof(Phq)] = "PPHF.PhqSum",
        // Indicators of the RCP regression.
        [nameof(BathIndicator)] = "client_Bathing",
        [nameof(BodyPainDaily)] = "client_BodyPainDaily_Bln",
        [nameof(DifficultyWalking)] = "client_DifficultyWalking_Bln",
        [nameof(DriveVehicle)] = "client_DriveVehicle_Bln",
        [nameof(FeelTired)] = "client_FeelTired_Bln",
        [nameof(GetToPlaces)] = "client_GetToPlaces",
        [nameof(HomeGardenSafety)] = "client_HomeGardenSafety_Bln",
        [nameof(KeyTriggerCircumstancesAcute)] = "client_KeyTriggerCircumstancesAcute_Bln",
        [nameof(PrepareMeals)] = "client_PrepareMeals",
        [nameof(ShoppingIndicator)] = "client_Shopping",
        [nameof(SlipTripOrFall)] = "client_SlipTripOrFall_Bln",
        [nameof(BladderContinence)] = "client_BladderContinence",
        [nameof(BowelsContinence)] = "client_BowelsContinence",
        [nameof(TransferIndictor)] = "client_Transfer",
        [nameof(UndertakeHouseWork)] = "client_HeavyHousework",
        [nameof(UnintentionalWeighLoss)] = "client_UnintentionalWeightLoss_Bln",
        [nameof(UseToilet)] = "client_UseToilet",
    };

    private static readonly string[] ClassificationScores = [nameof(Functional), nameof(NeedsMet), nameof(OarisScore), nameof(BarthelScore), nameof(CognitiveScore), nameof(FrailScore), nameof(Phq)];

    private readonly Dictionary<string, int?> _scores;

    public AssessmentScores(AssessmentModel assessment)
    {
        _scores = Questions.ToDictionary(q => q.Key, q => (assessment.GetAnswerByQuestionTitle(q.Value) ?? assessment.GetAnswer(q.Value))?.AnswerScore);
    }

    public int Functional => Score(nameof(Functional));
    public int NeedsMet => Score(nameof(NeedsMet));
    public int OarisScore => Score(nameof(OarisScore));
    public int BarthelScore => Score(nameof(BarthelScore));
    public int CognitiveScore => Score(nameof(CognitiveScore));
    public int FrailScore => Score(nameof(FrailScore));
    public int Phq => Score(nameof(Phq));

    public int BarthelIndependent => Band(nameof(BarthelScore), 20, 20);
    public int BarthelDependent => Band(nameof(BarthelScore), 10, 14);
    public int BarthelVeryDependent => Band(nameof(BarthelScore), 0, 9);
    public int FrailtyRobust => Band(nameof(FrailScore), 0, 0);
    public int FrailtyPreFrail => Band(nameof(FrailScore), 1, 2);

    public int BathIndicator => Score(nameof(BathIndicator));
    public int BodyPainDaily => Score(nameof(BodyPainDaily));
    public int DifficultyWalking => Score(nameof(DifficultyWalking));
    public int DriveVehicle => Score(nameof(DriveVehicle));
    public int FeelTired => Score(nameof(FeelTired));
    public int GetToPlaces => Score(nameof(GetToPlaces));
    public int HomeGardenSafety => Score(nameof(HomeGardenSafety));
    public int KeyTriggerCircumstancesAcute => Score(nameof(KeyTriggerCircumstancesAcute));
    public int PrepareMeals => Score(nameof(PrepareMeals));
    public int ShoppingIndicator => Score(nameof(ShoppingIndicator));
    public int SlipTripOrFall => Score(nameof(SlipTripOrFall));
    public int BladderContinence => Score(nameof(BladderContinence));
    public int BowelsContinence => Score(nameof(BowelsContinence));
    public int TransferIndictor => Score(nameof(TransferIndictor));
    public int UndertakeHouseWork => Score(nameof(UndertakeHouseWork));
    public int UnintentionalWeighLoss => Score(nameof(UnintentionalWeighLoss));
    public int UseToilet => Score(nameof(UseToilet));

    public bool CanCalculateAllScores()
    {
        return ClassificationScores.All(name => _scores[name] != null);
    }

    public override string ToString()
    {
        return string.Join(", ", _scores.Select(s => $"{s.Key}={s.Value?.ToString() ?? "none"}"));
    }

    private int Score(string name) => _scores[name] ?? 0;

    private int Band(string name, int from, int to) => _scores[name]?.Between(from, to) == true ? 1 : 0;
}
