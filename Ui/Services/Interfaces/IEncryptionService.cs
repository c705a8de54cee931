/*
 * Its methods come in pairs, a writer and the reader that undoes it, keyed by a file name, a path
 * or the encrypted string itself. The typed ones take a JsonSerializerContext, so serialisation
 * runs on the metadata that context supplies for T.
 */
using System.Text.Json.Serialization;

namespace Toolbox.Mobile.Ui.Services.Interfaces
{
    /// <summary>
    /// Encrypts and signs content written to files and strings, and checks and decrypts it back.
    /// </summary>
    public interface IEncryptionService
    {
        Task Serialise<T>(JsonSerializerContext ctx, string filename, T data);
        Task<string> SerialiseAsString<T>(JsonSerializerContext ctx, T data) where T : class;
        Task<T> Deserialise<T>(JsonSerializerContext ctx, string filename) where T : class;
        Task<T> DeserialiseFromString<T>(JsonSerializerContext ctx, string encrypted) where T : class;
        Task<string> EncryptString(string contentToEncrypt, string algorithmKey = "EncryptionKey", byte[] algorithmDefaultKey = null, string hmacKey = "HMacKey", byte[] hmacDefaultKey = null);
        Task<string> DecryptString(string contentToDecrypt, string algorithmKey = "EncryptionKey", byte[] algorithmDefaultKey = null, string hmacKey = "HMacKey", byte[] hmacDefaultKey = null);
        /// <summary>
        /// Unlike the overload above, this one is synchronous and takes a single key, with no HMAC
        /// key.
        /// </summary>
        string DecryptString(string contentToDecrypt, string key);
        Task<bool> SaveAsString(string path, string content);
        Task<bool> Save(string path, Stream content);
        Task Load(string path, Action<Stream> streamCallback);
        Task<string> LoadAsString(string path);
    }
}
