using Toolbox.Mobile.Core.Common;

namespace Toolbox.Mobile.Assessments.Model.Referrals;

/// <summary>
/// An outlet with referrals on the device: how many, in which categories, and when the latest is due.
/// </summary>
public class IATOutletModel
{
    public string OutletId { get; set; }
    public string OutletName { get; set; }
    public DateTimeOffset? DueDate { get; set; }
    public int ReferralCount { get; set; }

    /// <summary>
    /// Referral counts by category name (see IATReferralCategoryModel).
    /// </summary>
    public Dictionary<string, int> Stats { get; set; } = [];

    public bool HasEndOfLife { get; set; }

    public bool IsOverdue { get; private set; }

    /// <summary>
    /// The outlet is overdue once its due date has passed.
    /// </summary>
    public void CalculateDueDate()
    {
        IsOverdue = DueDate < DatetimeHelper.GetCurrentDateTimeOffsetDateAndTime;
    }
}

/// <summary>
/// The categories referrals are listed and counted in.
/// </summary>
public enum IATReferralCategoryModel
{
    TriageNotStarted,
    TriageInProgress,
    AssessmentNotStarted,
    AssessmentInProgress,
    UrgentServicesPendingTriage,
    SPRNotStarted,
    SPRInProgress
}
