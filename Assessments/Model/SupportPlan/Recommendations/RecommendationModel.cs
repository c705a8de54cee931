namespace Toolbox.Mobile.Assessments.Model.SupportPlan.Recommendations;

/// <summary>
/// A recommendation of the support plan and who is to act on it.
/// </summary>
public class RecommendationModel
{
    public RecommendationTypeModel RecommendationType { get; set; }
    public List<string> ActionResponsibilities { get; set; } = [];
    public string Description { get; set; }
    public string CreatedBy { get; set; }
    public bool IsReadOnly { get; set; }
}

public enum RecommendationTypeModel
{
    General
}
