using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Data.Assessments.Repositories
{
    /// <summary>
    /// The clients kept on the device: one encrypted JSON file a client, named by its id.
    /// </summary>
    public class ClientDataRepository
    {
        private const string Folder = "Clients/";

        private readonly IPersistenceService _persistenceService;

        public ClientDataRepository(IPersistenceService persistenceService)
        {
            _persistenceService = persistenceService;
        }

        public async Task<ClientDataModel> GetAsync(string id)
        {
            return await _persistenceService.Deserialise<ClientDataModel>(ClientsDataSerializerContext.Default, FileName(id));
        }

        public async Task<List<ClientDataModel>> GetAsync()
        {
            var clients = new List<ClientDataModel>();
            foreach (var file in _persistenceService.GetFiles(Folder) ?? new List<string>())
            {
                var client = await _persistenceService.Deserialise<ClientDataModel>(ClientsDataSerializerContext.Default, Folder + Path.GetFileName(file));
                if (client is not null)
                {
                    clients.Add(client);
                }
            }
            return clients;
        }

        public async Task<bool> UpsertAsync(ClientDataModel client)
        {
            await _persistenceService.Serialise(ClientsDataSerializerContext.Default, FileName(client.Id), client);
            return _persistenceService.Exists(FileName(client.Id));
        }

        public Task<bool> DeleteAsync(string id)
        {
            return Task.FromResult(_persistenceService.Delete(FileName(id)));
        }

        public Task<bool> DeleteAsync(ClientDataModel client)
        {
            return DeleteAsync(client.Id);
        }

        public async Task<bool> DeleteAsync(List<ClientDataModel> clients)
        {
            var deleted = true;
            foreach (var client in clients)
            {
                deleted &= await DeleteAsync(client.Id);
            }
            return deleted;
        }

        private static string FileName(string id) => $"{Folder}{id}.json";
    }
}
