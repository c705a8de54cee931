namespace Toolbox.Mobile.Assessments.Ui.Factories.Validators;

/// <summary>
/// The validator of the IAT 12.1, UI 1.0 questionnaire.
/// </summary>
public class AssessmentValidator_IAT_12_1_1_0 : AssessmentValidator
{
}
