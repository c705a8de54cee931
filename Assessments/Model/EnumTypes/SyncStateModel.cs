namespace Toolbox.Mobile.Assessments.Model.EnumTypes;

/// <summary>
/// Where a sync, or a referral's backup, stands.
/// </summary>
public enum SyncStateModel
{
    NeverSynced,
    Waiting,
    Syncing,
    Success,
    Error
}
