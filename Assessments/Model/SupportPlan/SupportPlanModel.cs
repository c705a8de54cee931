using Toolbox.Mobile.Assessments.Model.SupportPlan.Recommendations;

namespace Toolbox.Mobile.Assessments.Model.SupportPlan;

/// <summary>
/// The support plan drawn up in an assessment: the summary of the assessments, the needs
/// identified, and the goals and recommendations.
/// </summary>
public class SupportPlanModel
{
    public List<string> AssessmentsSummary { get; set; }
    public List<string> IdentifiedNeeds { get; set; }
    public GoalsAndRecommendationsModel GoalsAndRecommendations { get; set; }
}

/// <summary>
/// The client's goals and the recommendations made for them.
/// </summary>
public class GoalsAndRecommendationsModel
{
    public List<GoalModel> Goals { get; set; } = [];
    public List<RecommendationModel> GeneralRecommendations { get; set; } = [];
}

/// <summary>
/// A goal of the client: its focus (e.g. "Regain function") and its domain (e.g. "Physical
/// function").
/// </summary>
public class GoalModel
{
    public string Focus { get; set; }
    public string Domain { get; set; }
}

/// <summary>
/// What the server knows of the client's earlier assessments and approvals.
/// </summary>
public class SupportPlanSummaryModel
{
    /// <summary>
    /// True when the client has an approved home care package in force.
    /// </summary>
    public bool HasActiveHCP { get; set; }
    public List<SupportPlanSummaryAssessmentModel> Assessments { get; set; } = [];
}

/// <summary>
/// An earlier assessment of the client's episode.
/// </summary>
public class SupportPlanSummaryAssessmentModel
{
    public bool IsFinalised { get; set; }
}
