namespace Toolbox.Mobile.Assessments.Pipelines;

public interface IAssessmentValidatorFactory
{
    /// <summary>
    /// The validator for an assessment type ("IAT" or "ANACC") and its version and UI version.
    /// </summary>
    IAssessmentValidator CreateAssessmentValidator(string type, double assessmentVersion, double uiVersion);
}
