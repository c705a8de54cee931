namespace Toolbox.Mobile.Assessments.Model;

/// <summary>
/// A questionnaire as the server gives it for one version, type and loader mode: its sections of
/// questions, its validations and its summary.
/// </summary>
public class AssessmentLovsModel
{
    public List<SectionModel> Sections { get; set; } = [];
    public List<ValidationModel> Validations { get; set; } = [];
    public List<SummaryRecordModel> Summary { get; set; } = [];
}
