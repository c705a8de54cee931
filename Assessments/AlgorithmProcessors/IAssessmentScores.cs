namespace Toolbox.Mobile.Assessments.AlgorithmProcessors;

/// <summary>
/// The scores of an assessment, as the complexity factors read them.
/// </summary>
public interface IAssessmentScores
{
    int CognitiveScore { get; }
    int FrailScore { get; }
    int Phq { get; }
}
