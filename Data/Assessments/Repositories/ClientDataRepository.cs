/*
 * Stores clients through a RecordFolder in the "Clients" folder, each file keyed by the client's
 * Id and written with ClientsDataSerializerContext.
 */
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Data.Assessments.Repositories
{
    /// <summary>
    /// The clients kept on the device: one encrypted JSON file a client, named by its id.
    /// </summary>
    public class ClientDataRepository
    {
        private readonly RecordFolder<ClientDataModel> _clients;

        public ClientDataRepository(IPersistenceService persistenceService)
        {
            _clients = new(persistenceService, ClientsDataSerializerContext.Default, "Clients");
        }

        public Task<ClientDataModel?> GetAsync(string id) => _clients.GetAsync(id);

        /// <summary>
        /// Null entries read from the folder are dropped, so the list holds only the files that
        /// gave an object.
        /// </summary>
        public async Task<List<ClientDataModel>> GetAsync() => (await _clients.GetAllAsync()).Where(x => x is not null).ToList();

        public async Task<bool> UpsertAsync(ClientDataModel client)
        {
            await _clients.SaveAsync(client.Id, client);
            return _clients.Exists(client.Id);
        }

        public Task<bool> DeleteAsync(string id) => Task.FromResult(_clients.Delete(id));

        public Task<bool> DeleteAsync(ClientDataModel client) => DeleteAsync(client.Id);

        /// <summary>
        /// The non-short-circuit &amp; deletes every client even after one fails; the result is
        /// true only if every delete returned true, and true for an empty list.
        /// </summary>
        public Task<bool> DeleteAsync(List<ClientDataModel> clients) =>
            Task.FromResult(clients.Aggregate(true, (deleted, client) => _clients.Delete(client.Id) & deleted));
    }
}
