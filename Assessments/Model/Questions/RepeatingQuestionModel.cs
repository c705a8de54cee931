using System.Text.Json.Serialization;
using Toolbox.Mobile.Core.Extensions;
using AssessmentModel = Toolbox.Mobile.Assessments.Model.Assessments.AssessmentModel;

namespace Toolbox.Mobile.Assessments.Model.Questions;

/// <summary>
/// A question whose <see cref="QuestionModel.RepeatingQuestions"/> are answered once per set, from
/// <see cref="MinimumItems"/> sets up.
/// </summary>
public class RepeatingQuestionModel : QuestionModel
{
    public int MinimumItems { get; set; }

    /// <summary>
    /// The assessment that new sets add their answers to.
    /// </summary>
    [JsonIgnore]
    public AssessmentModel Assessment { get; set; }

    /// <summary>
    /// Adds one set: a copy of each repeating question (and its sub-questions) with a new answer.
    /// A set inside another set (<paramref name="repeatQuestionId"/>) shares that set's RepeatId;
    /// otherwise the set gets a new one. <paramref name="setReference"/> is the answers' order.
    /// </summary>
    public void AddSet(int setReference, string? repeatQuestionId = null)
    {
        var repeatId = repeatQuestionId ?? Guid.NewGuid().ToString();
        foreach (var template in RepeatingQuestions)
        {
            var item = template.DeepCopy(AssessmentsSerializerContext.PreserveReferences);
            AddAnswers(item, repeatId, setReference);
            SubQuestions.Add(item);
        }
    }

    private void AddAnswers(QuestionModel question, string repeatId, int setReference)
    {
        question.Answer = question.CreateAnswer(Assessment.Id, repeatId, setReference);
        Assessment.Answers.Add(question.Answer);
        foreach (var subQuestion in question.SubQuestions)
        {
            AddAnswers(subQuestion, repeatId, setReference);
        }
    }
}
