using Toolbox.Mobile.Assessments.Model.EnumTypes;

namespace Toolbox.Mobile.Assessments.Model.SupportPlan.Review;

/// <summary>
/// A review of a client's support plan, asked for by a request.
/// </summary>
public class SupportPlanReviewModel
{
    public ReviewStatusTypeModel Status { get; set; }
    public ReviewPriorityTypeModel Priority { get; set; }
    public RequestDetailModel RequestDetail { get; set; }
    public EndOfLifePathwayTypeModel? EndOfLifePathway { get; set; }
    public string EndOfLifeDetails { get; set; }
    public EndOfLifeFormVerificationTypeModel? EndOfLifeFormVerification { get; set; }
}

/// <summary>
/// The request for a review, and whether it needs attention.
/// </summary>
public class RequestDetailModel
{
    public bool AttentionFlag { get; set; }
    public string AttentionReason { get; set; }
}

public enum ReviewStatusTypeModel
{
    Pending,
    InProgress,
    Completed,
    Cancel
}

public enum ReviewPriorityTypeModel
{
    Standard,
    Urgent
}
