namespace Toolbox.Mobile.Assessments.AlgorithmProcessors;

/// <summary>
/// The complexity factors of the IAT classification, one for each split of the bands.
/// </summary>
public interface IComplexityCalculator
{
    bool Factor1 { get; }
    bool Factor2 { get; }
    bool Factor3 { get; }
    bool Factor4 { get; }
    bool Factor5 { get; }
    bool Factor6 { get; }
    bool Factor7 { get; }
    bool Factor8 { get; }
    bool Factor9 { get; }
    bool Factor10 { get; }
    bool Factor11 { get; }
}
