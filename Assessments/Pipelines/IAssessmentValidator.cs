using Toolbox.Mobile.Assessments.Model.Questions;

namespace Toolbox.Mobile.Assessments.Pipelines;

/// <summary>
/// Evaluates a questionnaire's expressions over answers. An expression is a condition on one
/// answer (its members, such as QuestionId, AnswerValue and AnswerScore) that may also look at
/// all the answers through <c>answers</c>.
/// </summary>
public interface IAssessmentValidator
{
    /// <summary>
    /// The answers for which the expression holds.
    /// </summary>
    IEnumerable<AnswerModel> Where(string linq, IEnumerable<AnswerModel> answers);

    /// <summary>
    /// The first answer for which the expression holds, or null.
    /// </summary>
    AnswerModel? FirstOrDefault(string linq, IEnumerable<AnswerModel> answers);
}
