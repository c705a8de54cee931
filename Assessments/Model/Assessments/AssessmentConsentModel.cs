using Toolbox.Mobile.Assessments.Model.EnumTypes;

namespace Toolbox.Mobile.Assessments.Model.Assessments;

/// <summary>
/// A consent given (or refused) for a stage of the assessment, recorded under the assessment
/// status it was given for.
/// </summary>
public class AssessmentConsentModel
{
    /// <summary>
    /// What the consent is for, e.g. "Provided for assessment".
    /// </summary>
    public string Type { get; set; }
    public EpisodeAssessmentStatusTypeModel Status { get; set; }
    public string ObtainedBy { get; set; }
    public string Reason { get; set; }
    public string Comments { get; set; }
    public DateTimeOffset? StartDate { get; set; }
    public DateTimeOffset? EndDate { get; set; }
}
