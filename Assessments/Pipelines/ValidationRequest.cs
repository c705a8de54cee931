using Toolbox.Mobile.Assessments.Model.Questions;

namespace Toolbox.Mobile.Assessments.Pipelines;

/// <summary>
/// A request to validate an assessment after an answer changed (null: the whole assessment), with
/// what to do when its validation starts and ends.
/// </summary>
public class ValidationRequest(AnswerModel? answerToValidate, Action<AnswerModel> onValidationStart, Func<AnswerModel, Task> onValidationEnd)
{
    public AnswerModel? AnswerToValidate { get; } = answerToValidate;

    public Action<AnswerModel> OnValidationStart { get; } = onValidationStart;

    public Func<AnswerModel, Task> OnValidationEnd { get; } = onValidationEnd;
}
