using Toolbox.Mobile.Core.Log.Loggers;
using Toolbox.Mobile.Assessments.Model.Questions;

namespace Toolbox.Mobile.Assessments.Pipelines;

/// <summary>
/// Evaluates a question's or section's expression over the answers: as a condition it holds when
/// it holds for any answer; as a number it is the sum of the scores of the answers it holds for.
/// </summary>
public static class ExpressionEvaluator
{
    /// <summary>
    /// Gives <paramref name="defaultValue"/> for a blank expression, without a validator, for a
    /// number that no scored answer gives, and when the expression fails.
    /// </summary>
    /// <param name="answer">The answer of the question the expression belongs to, if any.</param>
    /// <param name="isBarthelScore">Sums the Barthel scores instead of the scores.</param>
    public static T Evaluate<T>(AnswerModel? answer, string? expression, List<AnswerModel> answers, T defaultValue, IAssessmentValidator assessmentValidator, bool isBarthelScore = false)
    {
        if (string.IsNullOrWhiteSpace(expression) || assessmentValidator == null)
        {
            return defaultValue;
        }

        try
        {
            var matches = assessmentValidator.Where(expression, answers);
            if (typeof(T) == typeof(bool))
            {
                return (T)(object)matches.Any();
            }

            var scores = matches.Select(a => isBarthelScore ? a.BarthelAnswerScore : a.AnswerScore).Where(s => s != null).ToList();
            return scores.Count == 0 ? defaultValue : (T)(object)(decimal)scores.Sum(s => s!.Value);
        }
        catch (Exception e)
        {
            Logger.Error($"Expression '{expression}' of question {answer?.QuestionId} failed: {e.Message}");
            return defaultValue;
        }
    }
}
