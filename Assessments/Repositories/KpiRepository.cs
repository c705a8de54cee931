using Toolbox.Mobile.Assessments.Model.EnumTypes;

namespace Toolbox.Mobile.Assessments.Repositories;

/// <summary>
/// The key performance indicators of the referrals: how long each priority allows from the
/// referral's acceptance.
/// </summary>
public class KpiRepository
{
    /// <summary>
    /// Days allowed: 2 for urgent, 14 for high, 28 for standard (and no) priority.
    /// </summary>
    public DateTimeOffset? GetDueDate(PriorityModel? priority, DateTimeOffset? acceptanceDate) =>
        acceptanceDate?.AddDays(priority switch
        {
            PriorityModel.Urgent => 2,
            PriorityModel.High => 14,
            _ => 28
        });
}
