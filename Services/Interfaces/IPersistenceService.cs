/*
 * Declares file storage for the program. Serialise and Deserialise store objects through a
 * source-generated JsonSerializerContext, so each stored type needs an entry in the context
 * passed. Load and Save move raw streams.
 */
using System.Text.Json.Serialization;

namespace Toolbox.Mobile.Services.Interfaces
{
    /// <summary>
    /// Objects and streams kept as encrypted files in the app's data folder.
    /// </summary>
    public interface IPersistenceService
    {
        void ClearKeyCache();
        bool Copy(string sourceFilename, string destinationFilename);
        bool Delete(string path);
        Task<T> Deserialise<T>(JsonSerializerContext ctx, string filename) where T : class;
        bool Exists(string path);
        List<string> GetFiles(string path);
        List<string> GetFolders(string path);
        /// <summary>
        /// Load returns no data; it hands the file's contents to the callback as a stream.
        /// </summary>
        Task Load(string filename, Action<Stream> streamCallback);
        Task<bool> Save(string filename, Stream stream);
        Task Serialise<T>(JsonSerializerContext ctx, string filename, T data) where T : class;
    }
}
