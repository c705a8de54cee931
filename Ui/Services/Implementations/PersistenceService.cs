using System.Text.Json.Serialization;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Ui.Services.Interfaces;

namespace Toolbox.Mobile.Ui.Services.Implementations
{
    /// <summary>
    /// Service to handle persistence of data with encryption on top of the filing system
    /// </summary>
    public class PersistenceService : IPersistenceService
    {
        /// <summary>
        /// Reads and writes of file content go through this service.
        /// </summary>
        private IEncryptionService _encryptionService;
        /// <summary>
        /// Used for file-level operations that never pass through encryption.
        /// </summary>
        private IStorageService _storageService;
        /// <summary>
        /// Holds keys; ClearKeyCache purges it.
        /// </summary>
        private ISecureStorageService _secureStorageService;

        /// <summary>
        /// Constructor with required interfaces
        /// </summary>
        /// <param name="encryptionService">Encryption and decryption service</param>
        /// <param name="storageService">File system service</param>
        /// <param name="secureStorageService">Secure key storage service</param>
        public PersistenceService(IEncryptionService encryptionService, IStorageService storageService, ISecureStorageService secureStorageService)
        {
            _encryptionService = encryptionService;
            _storageService = storageService;
            _secureStorageService = secureStorageService;
        }

        /// <summary>
        /// Persistence encryption key management - flushes the caches for this level
        /// of the encryption
        /// </summary>
        /// <remarks>
        /// This is important to do if you login with another user after one already logged in
        /// </remarks>
        public void ClearKeyCache()
        {
            // Platform specific key cleanups
            _secureStorageService.PurgePreviousInstallation(false);
        }

        /// <summary>
        /// Copy a file
        /// </summary>
        /// <param name="sourceFilename">source file name</param>
        /// <param name="destinationFilename">destination file name</param>
        /// <returns>True if the file is copied</returns>
        public bool Copy(string sourceFilename, string destinationFilename)
        {
            // Copies the stored bytes as they are, without decrypting, unlike Load and Save.
            return _storageService.Copy(sourceFilename, destinationFilename);
        }

        /// <summary>
        /// Delete a file 
        /// </summary>
        /// <param name="path">File path</param>
        /// <returns>True if the file has been deleted</returns>
        public bool Delete(string path)
        {
            // Works on the stored file directly; there is no key or encryption step.
            return _storageService.Delete(path);
        }

        /// <summary>
        /// Deserialise an object from the filing system persistence
        /// </summary>
        /// <typeparam name="T">Type of the object</typeparam>
        /// <param name="ctx">Serialiser (JSON)</param>
        /// <param name="filename">File name</param>
        /// <returns>Deserialised object</returns>
        public async Task<T> Deserialise<T>(JsonSerializerContext ctx, string filename) where T : class
        {
            // Both reading the file and turning it back into an object are left to the encryption
            // service. The ctx must be the same one used by Serialise for this type.
            return await _encryptionService.Deserialise<T>(ctx, filename);
        }

        /// <summary>
        /// Check if a file exists
        /// </summary>
        /// <param name="path">File path</param>
        /// <returns>True if the file exists</returns>
        public bool Exists(string path)
        {
            // Checks the stored file directly, without touching the encryption service.
            return _storageService.Exists(path);
        }

        /// <summary>
        /// Get a list of files in a folder
        /// </summary>
        /// <param name="path">File path</param>
        /// <returns>List of files</returns>
        public List<string> GetFiles(string path)
        {
            // Returns names as stored; file contents are not read.
            return _storageService.GetFileNames(path);
        }

        /// <summary>
        /// Get a list of folders in a folder
        /// </summary>
        /// <param name="path">File path</param>
        /// <returns>List of folders</returns>
        public List<string> GetFolders(string path)
        {
            // Returns folder names as stored.
            return _storageService.GetDirectories(path);
        }

        /// <summary>
        /// Load a file into a stream
        /// </summary>
        /// <param name="filename">File name</param>
        /// <param name="streamCallback">Callback with the stream</param>
        /// <returns>Async task</returns>
        public async Task Load(string filename, Action<Stream> streamCallback)
        {
            // The content reaches the caller only through the callback; nothing is returned.
            await _encryptionService.Load(filename, streamCallback);
        }

        /// <summary>
        /// Save a file
        /// </summary>
        /// <param name="filename">file name</param>
        /// <param name="stream">stream with the file</param>
        /// <returns>True if saved</returns>
        public async Task<bool> Save(string filename, Stream stream)
        {
            // The encryption service's result is passed back unchanged.
            return await _encryptionService.Save(filename, stream);
        }

        /// <summary>
        /// Serialise an object to the filing system with encryption
        /// </summary>
        /// <typeparam name="T">Type of the object</typeparam>
        /// <param name="ctx">Serialiser we are storing as</param>
        /// <param name="filename">File name</param>
        /// <param name="data">Data to store</param>
        public async Task Serialise<T>(JsonSerializerContext ctx, string filename, T data) where T : class
        {
            // Written through the encryption service, so read it back with Deserialise and the
            // same ctx.
            await _encryptionService.Serialise<T>(ctx, filename, data);
        }
    }
}
