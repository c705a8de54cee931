namespace Toolbox.Mobile.Assessments.Ui.Factories.Validators;

/// <summary>
/// The validator of the IAT 12.0, UI 1.0 questionnaire.
/// </summary>
public class AssessmentValidator_IAT_12_0_1_0 : AssessmentValidator
{
}
