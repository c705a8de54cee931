namespace Toolbox.Mobile.Assessments.Model.Questions;

/// <summary>
/// The kind of control a question is: mainheader, header, subheader, label, bool, list, integer,
/// text, date, repeating or group.
/// </summary>
public class QuestionTypeModel
{
    public string QuestionTypeName { get; set; }
}
