using Toolbox.Mobile.Assessments.Model.SupportPlan;

namespace Toolbox.Mobile.Assessments.AlgorithmProcessors;

/// <summary>
/// The indicators the support plan's goals give to the RCP regression: 1 when any goal has the
/// focus or the domain the indicator names, else 0 (also with no goals). The code gives no rule,
/// so each takes the plainest reading of its name: focus "Declining function", "Receive care" or
/// "Regain function"; domain "Cognitive function", "Home and personal safety" or "Physical
/// function".
/// </summary>
public class GoalScores
{
    public GoalScores(GoalsAndRecommendationsModel? goalsAndRecommendations)
    {
        var goals = goalsAndRecommendations?.Goals ?? [];
        FocusDecliningFunctionIndicator = Indicator(goals.Any(g => g.Focus == "Declining function"));
        FocusReceiveCare = Indicator(goals.Any(g => g.Focus == "Receive care"));
        FocusRegainFunction = Indicator(goals.Any(g => g.Focus == "Regain function"));
        DomainCognitiveFunction = Indicator(goals.Any(g => g.Domain == "Cognitive function"));
        DomainHomeAndPersonalSafety = Indicator(goals.Any(g => g.Domain == "Home and personal safety"));
        DomainPhysicalFunction = Indicator(goals.Any(g => g.Domain == "Physical function"));
    }

    public int FocusDecliningFunctionIndicator { get; }
    public int FocusReceiveCare { get; }
    public int FocusRegainFunction { get; }
    public int DomainCognitiveFunction { get; }
    public int DomainHomeAndPersonalSafety { get; }
    public int DomainPhysicalFunction { get; }

    private static int Indicator(bool any) => any ? 1 : 0;
}
