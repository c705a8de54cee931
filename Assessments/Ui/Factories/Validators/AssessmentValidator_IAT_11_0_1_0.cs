namespace Toolbox.Mobile.Assessments.Ui.Factories.Validators;

/// <summary>
/// The validator of the IAT 11.0, UI 1.0 questionnaire.
/// </summary>
public class AssessmentValidator_IAT_11_0_1_0 : AssessmentValidator
{
}
