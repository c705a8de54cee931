using Toolbox.Mobile.Assessments.Model.Questions;

namespace Toolbox.Mobile.Assessments.Model;

/// <summary>
/// A section of a questionnaire, with the expressions that decide whether it is shown and
/// read-only, and the severity and message of the validations that failed in it.
/// </summary>
public class SectionModel
{
    public int SectionId { get; set; }
    public string SectionName { get; set; }
    public string? SectionDescription { get; set; }
    public int SectionOrder { get; set; }
    public string? Visible { get; set; }
    public string? Readonly { get; set; }
    public List<QuestionModel> Questions { get; set; } = [];

    public bool IsVisible { get; set; } = true;
    public bool IsReadOnly { get; set; }
    public string? Severity { get; set; }
    public string? ValidationMessage { get; set; }

    /// <summary>
    /// The section's questions with all their sub-questions (repeat copies included), and with
    /// <paramref name="includeRepeatingQuestions"/> the questions repeat sets are copied from.
    /// </summary>
    public IEnumerable<QuestionModel> GetAllQuestions(bool includeRepeatingQuestions = false)
    {
        return Questions.SelectMany(question => Flatten(question, includeRepeatingQuestions));
    }

    private static IEnumerable<QuestionModel> Flatten(QuestionModel question, bool includeRepeatingQuestions)
    {
        yield return question;
        var children = includeRepeatingQuestions ? question.SubQuestions.Concat(question.RepeatingQuestions) : question.SubQuestions;
        foreach (var child in children.SelectMany(child => Flatten(child, includeRepeatingQuestions)))
        {
            yield return child;
        }
    }
}
