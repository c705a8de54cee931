using System.Text.Json.Serialization;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Data.Assessments.Repositories
{
    /// <summary>
    /// Records of one kind kept on the device as encrypted JSON files, one file per record (named
    /// by its key) in a folder of their own.
    /// </summary>
    public class RecordFolder<T> where T : class
    {
        private readonly IPersistenceService _persistenceService;
        private readonly JsonSerializerContext _context;
        private readonly string _folder;

        public RecordFolder(IPersistenceService persistenceService, JsonSerializerContext context, string folder)
        {
            _persistenceService = persistenceService;
            _context = context;
            _folder = folder;
        }

        public Task SaveAsync(string key, T record) => _persistenceService.Serialise(_context, FileName(key), record);

        /// <summary>
        /// The record with that key, or null when there is none.
        /// </summary>
        public async Task<T?> GetAsync(string key) => _persistenceService.Exists(FileName(key)) ? await _persistenceService.Deserialise<T>(_context, FileName(key)) : null;

        public bool Exists(string key) => _persistenceService.Exists(FileName(key));

        public bool Delete(string key) => _persistenceService.Delete(FileName(key));

        public async Task<List<T>> GetAllAsync()
        {
            List<T> records = [];
            foreach (var file in _persistenceService.GetFiles(_folder + "/") ?? [])
            {
                records.Add(await _persistenceService.Deserialise<T>(_context, file));
            }
            return records;
        }

        private string FileName(string key) => Path.Combine(_folder, key);
    }
}
