using System.Collections.Concurrent;
using Toolbox.Mobile.Assessments.IoiModels;
using Toolbox.Mobile.Assessments.Model.Referrals;
using Toolbox.Mobile.Assessments.Repositories;

namespace Toolbox.Mobile.Assessments.Managers;

/// <summary>
/// Uploads the details of IAT referrals in the background, one upload a referral, and keeps how
/// each upload stands, backups apart from other uploads.
/// </summary>
public class IATReferralManager
{
    private readonly IATAssessmentRepository _iatAssessmentRepository;
    private readonly IATReferralsRepository _iatReferralsRepository;
    private readonly ConcurrentDictionary<(string ReferralId, bool IsBackup), ReferralSyncInfo> _details = new();

    public IATReferralManager(IATAssessmentRepository iatAssessmentRepository, IATReferralsRepository iatReferralsRepository)
    {
        _iatAssessmentRepository = iatAssessmentRepository;
        _iatReferralsRepository = iatReferralsRepository;
    }

    /// <summary>
    /// Starts an upload for each referral. A backup keeps the assessment's status on the device;
    /// any other upload takes the server's. An uploaded referral is kept as no longer changed. A
    /// worker fails with the upload's exception.
    /// </summary>
    public IEnumerable<ReferralSyncInfo> UploadIATReferralDetails(CancellationTokenSource cancellationTokenSource, bool isBackup, params IATReferralModel[] referrals) =>
        referrals.Select(referral =>
        {
            var info = new ReferralSyncInfo();
            _details[(referral.Id, isBackup)] = info;
            info.Worker = UploadAsync(info, referral, isBackup, cancellationTokenSource.Token);
            return info;
        }).ToList();

    public void ClearIATReferralDetails(BaseReferralModel referral, bool isBackup) => _details.TryRemove((referral.Id, isBackup), out _);

    /// <summary>
    /// How the referral's last upload of that kind stands; null when there is none.
    /// </summary>
    public ReferralSyncInfo? GetIATReferralDetailsStatus(string? referralId, bool isBackup) =>
        referralId is null ? null : _details.GetValueOrDefault((referralId, isBackup));

    private async Task UploadAsync(ReferralSyncInfo info, IATReferralModel referral, bool isBackup, CancellationToken cancellationToken)
    {
        info.IsWaiting = false;
        info.IsSyncing = true;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            info.IsSuccessful = !string.IsNullOrEmpty(await _iatAssessmentRepository.UploadAsync(referral, !isBackup, false));
            if (info.IsSuccessful)
            {
                referral.ClearDirty();
                await _iatReferralsRepository.UpdateReferralAsync(referral);
            }
        }
        finally
        {
            info.IsSyncing = false;
        }
    }
}
