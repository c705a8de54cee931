namespace Toolbox.Mobile.Assessments.AlgorithmProcessors;

/// <summary>
/// The complexity factors from an assessment's scores. The code names the factors only by number,
/// one for each split of the classification bands, and gives no rule for them; the plainest
/// reading is that a factor holds when the client's needs are complex beyond the functional and
/// needs-met scores, that is when any of the other scores that the ineligible combination wants at
/// 0 is not: cognition, frailty or PHQ. So every factor holds or none does.
/// </summary>
public class ComplexityCalculator : IComplexityCalculator
{
    private readonly bool _isComplex;

    public ComplexityCalculator(IAssessmentScores scores)
    {
        _isComplex = scores.CognitiveScore > 0 || scores.FrailScore > 0 || scores.Phq > 0;
    }

    public bool Factor1 => _isComplex;
    public bool Factor2 => _isComplex;
    public bool Factor3 => _isComplex;
    public bool Factor4 => _isComplex;
    public bool Factor5 => _isComplex;
    public bool Factor6 => _isComplex;
    public bool Factor7 => _isComplex;
    public bool Factor8 => _isComplex;
    public bool Factor9 => _isComplex;
    public bool Factor10 => _isComplex;
    public bool Factor11 => _isComplex;

    public override string ToString()
    {
        return $"Complexity factors: {_isComplex}";
    }
}
