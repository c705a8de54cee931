using Toolbox.Mobile.Business.Model;
using Toolbox.Mobile.Data.Assessments.Repositories;
using Toolbox.Mobile.Services;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Business.Repositories;

/// <summary>
/// The residential facilities kept on the device, among them the one that holds referrals not
/// matched to a facility.
/// </summary>
public class FacilityRepository
{
    private const string UnmatchedKey = "unmatched";

    private readonly IRestWebService _restWebService;
    private readonly EnvironmentHelper _environmentHelper;
    private readonly RecordFolder<FacilityModel> _facilities;

    public FacilityRepository(IRestWebService restWebService, EnvironmentHelper environmentHelper, IPersistenceService persistenceService)
    {
        _restWebService = restWebService;
        _environmentHelper = environmentHelper;
        _facilities = new(persistenceService, SyncSerializerContext.Default, "facilities");
    }

    /// <summary>
    /// Downloads the unmatched facility when it is not kept yet; false when it cannot be had.
    /// </summary>
    public async Task<bool> EnsureUnmatchFacilityExistsAsync()
    {
        if (await _facilities.GetAsync(UnmatchedKey) is not null)
        {
            return true;
        }
        var facility = await _restWebService.GetDataAuthenticatedAsync<FacilityModel>(SyncSerializerContext.Default, new Uri(_environmentHelper.UnmatchedFacilityUrl), null, HttpMethod.Get);
        if (facility is null)
        {
            return false;
        }
        await _facilities.SaveAsync(UnmatchedKey, facility);
        return true;
    }
}
