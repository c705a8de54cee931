/*
 * Fetches the organisation list from OrganisationsUrl with an authenticated GET. It then stores
 * the whole list as one record in the "organisations" folder of the persistence service, in place
 * of whatever list was there before.
 */
using Toolbox.Mobile.Business.Model;
using Toolbox.Mobile.Data.Assessments.Repositories;
using Toolbox.Mobile.Services;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Business.Repositories;

/// <summary>
/// The signed-in user's organisations, kept on the device.
/// </summary>
public class OrganisationRepository
{
    /// <summary>
    /// The single key the whole list is saved under, so each sync overwrites the stored list
    /// instead of adding another one.
    /// </summary>
    private const string Key = "organisations";

    private readonly IRestWebService _restWebService;
    private readonly EnvironmentHelper _environmentHelper;
    private readonly RecordFolder<List<OrganisationModel>> _organisations;

    public OrganisationRepository(IRestWebService restWebService, EnvironmentHelper environmentHelper, IPersistenceService persistenceService)
    {
        _restWebService = restWebService;
        _environmentHelper = environmentHelper;
        _organisations = new(persistenceService, SyncSerializerContext.Default, "organisations");
    }

    /// <summary>
    /// Downloads the organisations in place of those kept; false when the download fails.
    /// </summary>
    public async Task<bool> SyncAsync()
    {
        var organisations = await _restWebService.GetDataAuthenticatedAsync<List<OrganisationModel>>(SyncSerializerContext.Default, new Uri(_environmentHelper.OrganisationsUrl), null, HttpMethod.Get);
        // Returning before the save leaves the list from the last successful sync on the device.
        if (organisations is null)
        {
            return false;
        }
        await _organisations.SaveAsync(Key, organisations);
        return true;
    }
}
