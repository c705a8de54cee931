using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Toolbox.Mobile.Assessments.Model.Questions;

/// <summary>
/// A saved answer to one question, or to one row of a repeating question (<see cref="RepeatId"/>).
/// </summary>
public class AnswerModel : ObservableObject
{
    private string? _answerValue;
    private int? _answerScore;

    public string AssessmentId { get; set; }
    public int QuestionId { get; set; }
    public string? RepeatId { get; set; }
    public int? AnswerOrder { get; set; }
    public string ControlId { get; set; }

    public string? AnswerValue
    {
        get => _answerValue;
        set => SetProperty(ref _answerValue, value);
    }

    public int? AnswerScore
    {
        get => _answerScore;
        set => SetProperty(ref _answerScore, value);
    }

    public int? BarthelAnswerScore { get; set; }

    /// <summary>
    /// Set when the answer is linked to its question (<see cref="QuestionModel.Answer"/>).
    /// </summary>
    [JsonIgnore]
    public QuestionModel Question { get; set; }

    /// <summary>
    /// Copies the value and scores of <paramref name="source"/> when this answer's question
    /// prepopulates from it; unless <paramref name="overwrite"/>, only into an empty answer.
    /// Returns true when the value changed.
    /// </summary>
    public bool PrePopulate(AnswerModel source, bool overwrite)
    {
        if (source == null || source == this || (!overwrite && !string.IsNullOrEmpty(AnswerValue)) || AnswerValue == source.AnswerValue)
        {
            return false;
        }

        AnswerScore = source.AnswerScore;
        BarthelAnswerScore = source.BarthelAnswerScore;
        AnswerValue = source.AnswerValue;
        return true;
    }

    /// <summary>
    /// Empties the answer: no value and no scores.
    /// </summary>
    public void ClearAnswer()
    {
        AnswerScore = null;
        BarthelAnswerScore = null;
        AnswerValue = null;
    }
}
