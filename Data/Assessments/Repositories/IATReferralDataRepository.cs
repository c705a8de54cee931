/*
 * Stores IAT referrals through a RecordFolder in the "referrals" folder, keyed by each referral's
 * Id. Every query loads and deserializes all the files and then filters in memory, so its cost
 * grows with the number of referrals kept.
 */
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Data.Assessments.Repositories
{
    /// <summary>
    /// The IAT referrals kept on the device: one encrypted JSON file a referral, named by its id.
    /// </summary>
    public class IATReferralDataRepository
    {
        private readonly RecordFolder<IATReferralDataModel> _referrals;

        public IATReferralDataRepository(IPersistenceService persistenceService)
        {
            _referrals = new(persistenceService, ReferralsDataSerializerContext.Default, "referrals");
        }

        public Task<bool> Exists(string id) => Task.FromResult(_referrals.Exists(id));

        public Task<IATReferralDataModel?> GetAsync(string id) => _referrals.GetAsync(id);

        public Task<List<IATReferralDataModel>> GetAsync() => _referrals.GetAllAsync();

        /// <summary>
        /// The referrals in that state; all of them for a null state.
        /// </summary>
        public async Task<List<IATReferralDataModel>> GetByStateAsync(string? state) =>
            state is null ? await GetAsync() : await GetByStateAsync([state]);

        /// <summary>
        /// A referral matches when its State equals one of the given states; an empty array gives
        /// an empty list.
        /// </summary>
        public async Task<List<IATReferralDataModel>> GetByStateAsync(string[] states) =>
            (await GetAsync()).Where(x => states.Contains(x.State)).ToList();

        public async Task<List<IATReferralDataModel>> GetByOutletNameAsync(string outletName) =>
            (await GetAsync()).Where(x => x.OutletName == outletName).ToList();

        public async Task<bool> UpsertAsync(IATReferralDataModel referral)
        {
            await _referrals.SaveAsync(referral.Id, referral);
            // The result is whether the file exists after the save; an exception from the write
            // propagates before this line runs.
            return _referrals.Exists(referral.Id);
        }

        public Task<bool> DeleteAsync(string id) => Task.FromResult(_referrals.Delete(id));

        public Task<bool> DeleteAsync(IATReferralDataModel referral) => DeleteAsync(referral.Id);
    }
}
