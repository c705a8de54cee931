namespace Toolbox.Mobile.Assessments.Repositories;

/// <summary>
/// Which of a version's questionnaires an assessment is answered on.
/// </summary>
public enum QuestionLoaderMode
{
    Normal,
    EndOfLifePathway,
    ExceptionCircumstancesPathway,
    /// <summary>
    /// Other names of the same modes.
    /// </summary>
    Default = Normal,
    ECPathway = ExceptionCircumstancesPathway
}
