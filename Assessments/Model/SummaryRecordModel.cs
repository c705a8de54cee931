namespace Toolbox.Mobile.Assessments.Model;

/// <summary>
/// A line of the assessment's summary.
/// </summary>
public class SummaryRecordModel
{
    public int Order { get; set; }
    public string Title { get; set; }
}
