namespace Toolbox.Mobile.Assessments.IoiModels;

/// <summary>
/// The upload of one referral's details: the work under way and how it stands.
/// </summary>
public class ReferralSyncInfo
{
    /// <summary>
    /// The upload; it ends when the upload has ended, whatever its outcome.
    /// </summary>
    public Task Worker { get; set; } = Task.CompletedTask;

    public bool IsWaiting { get; set; } = true;

    public bool IsSyncing { get; set; }

    public bool IsSuccessful { get; set; }
}
