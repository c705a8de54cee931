using Toolbox.Mobile.Assessments.Model;
using Toolbox.Mobile.Assessments.Model.Assessments;

namespace Toolbox.Mobile.Assessments.Ui.ViewModels;

/// <summary>
/// A line of the assessment's summary. A record titled after a section heads that section's
/// answers, as the screen shows them.
/// </summary>
public class SummaryRecordVM
{
    private readonly SummaryRecordModel _record;

    public SummaryRecordVM(SummaryRecordModel record)
    {
        _record = record;
    }

    public int Order => _record.Order;

    public string Title => _record.Title;

    public bool IsAHeader { get; private set; }

    public bool IsVisible { get; private set; }

    /// <summary>
    /// The section's questions that show an answer, with the answer's text.
    /// </summary>
    public List<KeyValuePair<string, string>> Answers { get; private set; } = [];

    /// <summary>
    /// Takes the answers shown, by question id, for the questions of the section of this title; the
    /// record is visible while that section is.
    /// </summary>
    public void Update(AssessmentModel assessment, Dictionary<int, string> answersDisplayed)
    {
        var section = assessment.GetSections().FirstOrDefault(s => s.SectionName == Title);

        IsAHeader = section != null;
        IsVisible = section?.IsVisible ?? false;
        Answers = section?.GetAllQuestions()
                         .Where(q => !string.IsNullOrEmpty(answersDisplayed.GetValueOrDefault(q.QuestionId)))
                         .Select(q => new KeyValuePair<string, string>(q.QuestionText, answersDisplayed[q.QuestionId]))
                         .ToList() ?? [];
    }
}
