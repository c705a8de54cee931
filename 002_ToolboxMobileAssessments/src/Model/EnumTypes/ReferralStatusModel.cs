namespace Toolbox.Mobile.Assessments.Model.EnumTypes;

/// <summary>
/// A referral's status on the server.
/// </summary>
public enum ReferralStatusModel
{
    Pending,
    Accepted,
    AcceptedPendingCheckout,
    Assessing,
    Completed,
    Declined,
    Cancelled
}

/// <summary>
/// Why a referral has its status.
/// </summary>
public enum ReferralStatusReasonModel
{
    Other,
    ClientNotDelivered
}

/// <summary>
/// How soon a referral is to be seen.
/// </summary>
public enum PriorityModel
{
    Standard,
    High,
    Urgent
}

/// <summary>
/// Referral statuses and priorities as the server carries them: by name.
/// </summary>
public static class ReferralStatusModelMapper
{
    public static string ToDescriptionString(this ReferralStatusModel status) => status.ToString();

    public static ReferralStatusModel? FromDescriptionString(string? description) =>
        Enum.TryParse<ReferralStatusModel>(description, out var status) ? status : null;

    public static string ToDescriptionString(this PriorityModel priority) => priority.ToString();

    public static PriorityModel? ToPriorityModel(string? description) =>
        Enum.TryParse<PriorityModel>(description, out var priority) ? priority : null;
}
