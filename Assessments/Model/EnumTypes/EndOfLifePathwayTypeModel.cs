namespace Toolbox.Mobile.Assessments.Model.EnumTypes;

/// <summary>
/// The part of the end-of-life pathway a referral is on: before (PartA) or after (PartB) triage,
/// or in a support plan review.
/// </summary>
public enum EndOfLifePathwayTypeModel
{
    PartA,
    PartB,
    SupportPlanReview
}

/// <summary>
/// How the end-of-life form was verified.
/// </summary>
public enum EndOfLifeFormVerificationTypeModel
{
    FormSighted
}
