namespace Toolbox.Mobile.Assessments.Ui.Factories.Validators;

/// <summary>
/// The validator of the AN-ACC 1.0, UI 1.3 questionnaire.
/// </summary>
public class AssessmentValidator_ANACC_1_0_1_3 : AssessmentValidator
{
}
