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
/// Referral priorities as the server carries them: by name.
/// </summary>
public static class ReferralStatusModelMapper
{
    public static PriorityModel? ToPriorityModel(string? description) =>
        Enum.TryParse<PriorityModel>(description, out var priority) ? priority : null;
}
