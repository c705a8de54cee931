namespace Toolbox.Mobile.Assessments.Model.Questions;

/// <summary>
/// One option of a list question.
/// </summary>
public class QuestionValueModel
{
    public string? OptionValue { get; set; }
    public string QuestionText { get; set; }
    public int? QuestionScore { get; set; }
    public int? BarthelQuestionScore { get; set; }
    public bool NonSelectable { get; set; }

    /// <summary>
    /// The value an answer takes when this option is chosen: the option value, or its text when it
    /// has none.
    /// </summary>
    public string ReturnValue => string.IsNullOrEmpty(OptionValue) ? QuestionText : OptionValue;
}
