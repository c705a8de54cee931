namespace Toolbox.Mobile.Assessments.Model;

/// <summary>
/// A questionnaire-wide check: it fails when all its calculations hold, and then gives its message
/// with its severity (FATAL or WARNING).
/// </summary>
public class ValidationModel
{
    public string Message { get; set; }
    public string Severity { get; set; }
    public List<CalculationModel> Calculations { get; set; } = [];
}
