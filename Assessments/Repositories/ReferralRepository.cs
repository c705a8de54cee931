using Toolbox.Mobile.Assessments.Model.Referrals;
using Toolbox.Mobile.Business.Model;
using Toolbox.Mobile.Core.Common;
using Toolbox.Mobile.Data.Assessments.Repositories;
using Toolbox.Mobile.Services;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Assessments.Repositories;

/// <summary>
/// The residential facility referrals of the device's users, kept on the device by id, downloaded
/// from and uploaded to the server.
/// </summary>
public class ReferralRepository
{
    private readonly IRestWebService _restWebService;
    private readonly EnvironmentHelper _environmentHelper;
    private readonly RecordFolder<ReferralModel> _referrals;

    public ReferralRepository(IRestWebService restWebService, EnvironmentHelper environmentHelper, IPersistenceService persistenceService)
    {
        _restWebService = restWebService;
        _environmentHelper = environmentHelper;
        _referrals = new(persistenceService, ResidentialReferralsSerializerContext.Default, "residential-referrals");
    }

    /// <summary>
    /// Downloads the user's referrals; each replaces the one kept unless that one has changes not
    /// uploaded yet. Throws when the download fails.
    /// </summary>
    public async Task SyncReferralsByClientAsync(UserModel user)
    {
        var referrals = await _restWebService.GetDataAuthenticatedAsync<List<ReferralModel>>(ResidentialReferralsSerializerContext.Default, new Uri(_environmentHelper.ResidentialReferralsUrl), null, HttpMethod.Get)
                        ?? throw new Exception("Could not download the residential referrals");
        foreach (var referral in referrals)
        {
            var kept = await _referrals.GetAsync(referral.Id);
            if (!(kept?.Assessment?.IsDirty ?? false))
            {
                await UpdateReferralAsync(referral);
            }
        }
    }

    public Task UpdateReferralAsync(ReferralModel referral) => _referrals.SaveAsync(referral.Id, referral);

    /// <summary>
    /// Uploads the referral and keeps how it went; a backup needs the user's backup capability.
    /// False when not uploaded.
    /// </summary>
    public async Task<bool> UploadReferralAsync(UserModel user, ReferralModel referral, bool isBackup, bool isComplete)
    {
        if (isBackup && !user.CanRfaReferralBackup)
        {
            return false;
        }
        var url = $"{_environmentHelper.ResidentialReferralsUrl}/{Uri.EscapeDataString(referral.Id)}?backup={isBackup}&complete={isComplete}";
        var uploaded = await _restWebService.GetDataAuthenticatedAsync<ReferralModel>(ResidentialReferralsSerializerContext.Default, new Uri(url), referral, HttpMethod.Put) is not null;
        referral.IsRejected = !uploaded;
        if (uploaded)
        {
            referral.IsComplete = isComplete;
            referral.UploadedOn = DatetimeHelper.GetCurrentDateTime;
            if (referral.Assessment?.Assessment is not null)
            {
                referral.Assessment.Assessment.IsDirty = false;
            }
        }
        await UpdateReferralAsync(referral);
        return uploaded;
    }

    /// <summary>
    /// Uploads again the user's referrals whose last upload the server refused.
    /// </summary>
    public async Task UploadRejectedReferralsAsync(UserModel user, bool isBackup)
    {
        foreach (var referral in (await GetReferralsAsync(user)).Where(x => x.IsRejected))
        {
            await UploadReferralAsync(user, referral, isBackup, false);
        }
    }

    /// <summary>
    /// Removes the referrals uploaded as complete more than <paramref name="expiryDays"/> days ago.
    /// </summary>
    public async Task ClearUploadReferrals(int expiryDays)
    {
        foreach (var referral in (await _referrals.GetAllAsync()).Where(x => x.IsComplete && x.UploadedOn < DatetimeHelper.GetCurrentDateTime.AddDays(-expiryDays)))
        {
            _referrals.Delete(referral.Id);
        }
    }

    public async Task RemoveReferralsPendingDeleteAsync(UserModel user)
    {
        foreach (var referral in (await GetReferralsAsync(user)).Where(x => x.IsPendingDelete))
        {
            _referrals.Delete(referral.Id);
        }
    }

    /// <summary>
    /// Drops the assessments marked to be dropped, so that the referrals download afresh.
    /// </summary>
    public async Task RemoveAssessmentsPendingDeleteAsync(UserModel user)
    {
        foreach (var referral in (await GetReferralsAsync(user)).Where(x => x.IsAssessmentPendingDelete))
        {
            referral.Assessment = null;
            referral.IsAssessmentPendingDelete = false;
            await UpdateReferralAsync(referral);
        }
    }

    private async Task<List<ReferralModel>> GetReferralsAsync(UserModel user) =>
        (await _referrals.GetAllAsync()).Where(x => x.AssessorId == user.LoginId).ToList();
}
