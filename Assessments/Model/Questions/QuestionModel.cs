using System.Text.Json.Serialization;

namespace Toolbox.Mobile.Assessments.Model.Questions;

/// <summary>
/// One question of a questionnaire: its configuration from the server (expressions that decide
/// whether it is visible, mandatory, read-only, calculated and valid), its state after
/// validation, and the answer linked to it.
/// </summary>
[JsonDerivedType(typeof(RepeatingQuestionModel), "repeating")]
public class QuestionModel
{
    private AnswerModel? _answer;

    public int QuestionId { get; set; }
    public int? ParentQuestionId { get; set; }
    public string ServerId { get; set; }
    public string? ServerGroupedId { get; set; }
    public string QuestionTitle { get; set; }
    public string QuestionText { get; set; }
    public QuestionTypeModel QuestionType { get; set; }

    public string? Visible { get; set; }
    public string? Mandatory { get; set; }
    public string? Readonly { get; set; }
    public string? Validation { get; set; }
    public string? Calculation { get; set; }
    public string? PrepopulateWith { get; set; }
    public List<string>? QuestionDependencies { get; set; }

    public string? MinValue { get; set; }
    public string? MaxValue { get; set; }
    public int? MaxLength { get; set; }
    public string? RegexValidateMatch { get; set; }
    public bool IsBarthelScore { get; set; }
    public bool IsCareTypeQuestion { get; set; }
    public bool HasSectionDependencies { get; set; }

    public List<QuestionAttributeValueModel> QuestionAttributeValues { get; set; } = [];
    public List<QuestionValueModel> QuestionValues { get; set; } = [];

    /// <summary>
    /// Child questions, and the copies of <see cref="RepeatingQuestions"/> made for each repeat set.
    /// </summary>
    public List<QuestionModel> SubQuestions { get; set; } = [];

    /// <summary>
    /// The questions of one repeat set, copied for each set.
    /// </summary>
    public List<QuestionModel> RepeatingQuestions { get; set; } = [];

    public bool IsRepeatingItem { get; set; }

    public bool IsVisible { get; set; } = true;
    public bool IsMandatory { get; set; }
    public bool IsReadOnly { get; set; }
    public bool IsEnabled { get; set; } = true;
    public bool IsValid { get; set; } = true;
    public string? Severity { get; set; }
    public string? ValidationOutput { get; set; }

    /// <summary>
    /// Setting the answer links it back to this question.
    /// </summary>
    [JsonIgnore]
    public AnswerModel? Answer
    {
        get => _answer;
        set
        {
            _answer = value;
            if (value != null)
            {
                value.Question = this;
            }
        }
    }

    /// <summary>
    /// A new empty answer for this question in the given assessment and repeat set.
    /// </summary>
    public AnswerModel CreateAnswer(string assessmentId, string? repeatId, int answerOrder = 1)
    {
        return new AnswerModel
        {
            AssessmentId = assessmentId,
            QuestionId = QuestionId,
            RepeatId = repeatId,
            AnswerOrder = answerOrder,
            ControlId = ServerId,
            Question = this
        };
    }
}
