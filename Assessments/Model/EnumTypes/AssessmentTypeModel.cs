namespace Toolbox.Mobile.Assessments.Model.EnumTypes;

/// <summary>
/// Kinds of assessment; New and UA are AN-ACC assessments, the others IAT assessments.
/// </summary>
public enum AssessmentTypeModel
{
    New,
    UA,
    Comprehensive,
    HomeSupport,
    SupportPlanReview
}

/// <summary>
/// Maps assessment types to and from the descriptions the server and the assessments carry.
/// </summary>
public static class AssessmentTypeModelMapper
{
    public static string ToDescriptionString(this AssessmentTypeModel assessmentType) => assessmentType.ToString();

    /// <summary>
    /// The type with that description, or null when none has it.
    /// </summary>
    public static AssessmentTypeModel? FromDescriptionString(string? description) =>
        Enum.GetValues<AssessmentTypeModel>().Where(t => ToDescriptionString(t) == description).Cast<AssessmentTypeModel?>().FirstOrDefault();

    /// <summary>
    /// The questionnaire type of an assessment type: "ANACC" for New and UA, "IAT" for any other.
    /// </summary>
    public static string ToQuestionnaireType(string? description) =>
        FromDescriptionString(description) is AssessmentTypeModel.UA or AssessmentTypeModel.New ? "ANACC" : "IAT";
}
