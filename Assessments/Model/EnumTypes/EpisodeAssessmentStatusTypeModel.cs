namespace Toolbox.Mobile.Assessments.Model.EnumTypes;

/// <summary>
/// The status of a referral's assessment, from pending determination through triage and
/// assessment to completion or cancellation.
/// </summary>
public enum EpisodeAssessmentStatusTypeModel
{
    AssessmentPendingDetermination,
    Triage,
    TriageCompleted,
    TriageCancelled,
    InProgress,
    SupportPlanReviewInProgress,
    Incomplete,
    AssessmentCancelled,
    Cancelled
}

/// <summary>
/// Assessment statuses as the server carries them: by name.
/// </summary>
public static class EpisodeAssessmentStatusTypeModelMapper
{
    public static string ToDescriptionString(this EpisodeAssessmentStatusTypeModel status) => status.ToString();

    public static EpisodeAssessmentStatusTypeModel? FromDescriptionString(string? description) =>
        Enum.TryParse<EpisodeAssessmentStatusTypeModel>(description, out var status) ? status : null;
}
