namespace Toolbox.Mobile.Assessments.Model.Questions;

/// <summary>
/// A named attribute of a question (how it is shown or filled), optionally with a validation
/// expression and the message and severity it gives when true.
/// </summary>
public class QuestionAttributeValueModel
{
    public int QuestionAttributeId { get; set; }
    public string Name { get; set; }
    public string? Value { get; set; }
    public string? Validation { get; set; }
    public string? ErrorType { get; set; }
    public string? ErrorMessage { get; set; }
}
