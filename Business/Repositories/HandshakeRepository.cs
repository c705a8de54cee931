using Toolbox.Mobile.Business.Model;
using Toolbox.Mobile.Data.Assessments.Repositories;
using Toolbox.Mobile.Services;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Business.Repositories;

/// <summary>
/// Introduces the device to the server and keeps the capabilities it answers with for the user.
/// </summary>
public class HandshakeRepository
{
    private const string Key = "handshake";

    private readonly IRestWebService _restWebService;
    private readonly EnvironmentHelper _environmentHelper;
    private readonly RecordFolder<HandshakeModel> _handshakes;

    public HandshakeRepository(IRestWebService restWebService, EnvironmentHelper environmentHelper, IPersistenceService persistenceService)
    {
        _restWebService = restWebService;
        _environmentHelper = environmentHelper;
        _handshakes = new(persistenceService, SyncSerializerContext.Default, "handshake");
    }

    /// <summary>
    /// False when the server gives no answer.
    /// </summary>
    public async Task<bool> PerformHandshakeAsync()
    {
        var handshake = await _restWebService.GetDataAuthenticatedAsync<HandshakeModel>(SyncSerializerContext.Default, new Uri(_environmentHelper.HandshakeUrl), null, HttpMethod.Post);
        if (handshake is null)
        {
            return false;
        }
        await _handshakes.SaveAsync(Key, handshake);
        return true;
    }

    /// <summary>
    /// The capabilities of the last handshake; none before the first.
    /// </summary>
    public async Task<List<string>> GetCapabilitiesAsync() => (await _handshakes.GetAsync(Key))?.Capabilities ?? new();
}
