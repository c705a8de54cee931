namespace Toolbox.Mobile.Assessments.Model;

/// <summary>
/// One condition of a validation: an expression over the answers, and how a failure is tied to a
/// section (SELECT and AGGREGATE by the question ids in <see cref="Linq"/>, the others by
/// <see cref="SectionId"/>).
/// </summary>
public class CalculationModel
{
    public string CalculationType { get; set; }
    public string? Linq { get; set; }
    public int? SectionId { get; set; }
}
