using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Toolbox.Mobile.Core.Log;
using Toolbox.Mobile.Business.Managers;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Ui.Services.Interfaces;

namespace Toolbox.Mobile.Ui.Services.Implementations
{
    /// <summary>
    /// Service that encapsulates encryption and secure storage logic
    /// for storing and retrieving files.
    /// <remarks>
    /// Using Microsoft's Android Keystore System (https://developer.android.com/training/articles/keystore)
    /// and Apple's Keychain (https://developer.apple.com/library/archive/documentation/Security/Conceptual/ios_surface_security/AboutAppleSecurityFrameworks/AboutAppleSecurityFrameworks.html#//apple_ref/doc/uid/TP40015253-CH10-SW1).
    /// </remarks>
    /// </summary>
    public class EncryptionService : IEncryptionService
    {
        // Encryption / Secure Storage Services.
        private IStorageService _storageService;
        private ISecureStorageService _secureStorageService;
        private EncryptionManager _encryptionManager;
        /// <summary>
        /// Static, so one lock covers every instance. It stops two concurrent calls from each
        /// generating and storing a different key under the same name.
        /// </summary>
        private static SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// If the lock is not taken within 5000 ms, GetOrCreateKey returns null. The AES Key setter
        /// or the HMACSHA256 constructor then throws on that null key.
        /// </summary>
        private const int _millisecondsSemaphoreDuration = 5000;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="storageService">IStorageService</param>
        /// <param name="secureStorageService">ISecureStorageService</param>
        /// <param name="encryptionManager">EncryptionManager</param>
        public EncryptionService(IStorageService storageService,
                                 ISecureStorageService secureStorageService,
                                 EncryptionManager encryptionManager)
        {
            _storageService = storageService;
            _secureStorageService = secureStorageService;
            _encryptionManager = encryptionManager;
        }

        /// <summary>
        /// Serialises the given data to JSON and saves it to storage
        /// </summary>
        /// <typeparam name="T">Class Type</typeparam>
        /// <param name="ctx">JosnSerializerContext</param>
        /// <param name="filename">The location to save the file</param>
        /// <param name="data">The data to serialise and save</param>
        /// <returns>val>True</returns>
        public async Task Serialise<T>(JsonSerializerContext ctx , string filename, T data)
        {
            var serialData = JsonSerializer.Serialize(data, typeof(T), ctx);
            // A null value removes the stored file instead of writing an encrypted copy of the
            // JSON.
            if (data != null)
            {
                using (var ms = new MemoryStream(_encryptionManager.TextEncoding.GetBytes(serialData)))
                {
                    await Save(filename, ms);
                }
            }
            else
            {
                _storageService.Delete(filename);
            }
        }

        /// <summary>
        /// Serialises the given data to JSON and returns it encrypted as a string
        /// </summary>
        /// <typeparam name="T">Class Type</typeparam>
        /// <param name="ctx">JosnSerializerContext</param>
        /// <param name="data">The data to serialise and save</param>
        /// <returns>The encrypted string base64 encoded</returns>
        public async Task<string> SerialiseAsString<T>(JsonSerializerContext ctx , T data) where T : class
        {
            string encryptedString = null;

            if (data != null)
            {
                var serialData = JsonSerializer.Serialize(data, typeof(T), ctx);
                using (var ms = new MemoryStream(_encryptionManager.TextEncoding.GetBytes(serialData)))
                {
                    // SaveToStream calls the callback before it returns and disposes the stream
                    // afterwards, so the bytes must be read inside the callback. encryptedString
                    // is set by the time the await completes.
                    await SaveToStream(ms, (encryptedStream) => {
                        if (encryptedStream != null)
                        {
                            encryptedString = Convert.ToBase64String(_storageService.GetBytes(encryptedStream));
                        }
                    });
                }
            }

            // Null when data is null or when the callback received no stream.
            return encryptedString;
        }

        /// <summary>
        /// Deserialises the given file and returns the resulting object
        /// </summary>
        /// <typeparam name="T">Class Type needs to match the file</typeparam>
        /// <param name="ctx">JosnSerializerContext</param>
        /// <param name="filename">The location of the file</param>
        /// <returns>Object of type T</returns>
        public async Task<T> Deserialise<T>(JsonSerializerContext ctx , string filename) where T : class
        {
            T data = default;

            var bytes = await Load(filename);
            // Load gives null for a missing file or a failed signature check. Both cases, like
            // empty content, return default, which is null for a class.
            if (bytes != null && bytes.Length > 0)
            {
                var serialData = _encryptionManager.TextEncoding.GetString(bytes);
                data = JsonSerializer.Deserialize(serialData, typeof(T), ctx) as T;
            }

            return data;
        }

        /// <summary>
        /// Deserialises the given encrypted string and returns the resulting object
        /// </summary>
        /// <typeparam name="T">Class Type needs to match the file</typeparam>
        /// <param name="ctx">JosnSerializerContext</param>
        /// <param name="encrypted">Encrypted string base64 encoded</param>
        /// <returns>Object of type T</returns>
        public async Task<T> DeserialiseFromString<T>(JsonSerializerContext ctx , string encrypted) where T : class
        {
            // Uses the default key names, so it reads what SerialiseAsString writes. Both paths
            // encode the JSON with TextEncoding before encryption and decode it after. Empty input
            // or a failed signature check decrypts to null, which returns null.
            var serialData = await DecryptString(encrypted);
            return serialData == null ? null : JsonSerializer.Deserialize(serialData, typeof(T), ctx) as T;
        }

        /// <summary>
        /// Convert this string into a byte array Base64 encoded
        /// <remarks>Normal Convert.FromBase64String does not correctly decode the string.</remarks>
        /// </summary>
        /// <param name="content">String to convert</param>
        /// <returns>byte[] Base64 encoded array</returns>
        public byte[] ToBase64bytes(string content)
        {
            // Normal Convert.FromBase64String does not correctly decode the string.
            // Convert to bytes first.
            var encodedBytes = Convert.FromBase64String(Convert.ToBase64String(_encryptionManager.TextEncoding.GetBytes(content)));
            // Encoding to Base64 and decoding again returns the same bytes, so the result equals
            // the TextEncoding bytes of content. EncryptString encrypts these raw text bytes.
            return encodedBytes;
        }

        /// <summary>
        /// Convert byte[] into an Base64 encoded string.
        /// </summary>
        /// <param name="content">byte[] to convert</param>
        /// <returns>string of Base64 encoded byte[] array</returns>
        public string FromBase64bytes(byte[] content)
        {
            string outString = null;

            // Null input gives null rather than throwing.
            if (content != null)
            {
                // Normal Convert.FromBase64String does not correctly decode the string.
                // Convert to bytes first.
                var decodedBytes = Convert.FromBase64String(Convert.ToBase64String(content));
                outString = _encryptionManager.TextEncoding.GetString(decodedBytes);
            }

            return outString;
        }

        /// <summary>
        /// Encrypt the given content string using the given algorithm and hmac keys.
        /// </summary>
        /// <param name="contentToEncrypt">Content to encrypt</param>
        /// <param name="algorithmKey">The name of a previously stored key or optional default key for length size</param>
        /// <param name="algorithmDefaultKey">The key to use if nothing has been stored previously</param>
        /// <param name="hmacKey">The name of a previously stored key or optional default key for length size</param>
        /// <param name="hmacDefaultKey">The key to use if nothing has been stored previously</param>
        /// <returns>Encrypted string base64 encoded</returns>
        public async Task<string> EncryptString(string contentToEncrypt, string algorithmKey = "EncryptionKey", byte[] algorithmDefaultKey = null, string hmacKey = "HMacKey", byte[] hmacDefaultKey = null)
        {
            string encryptedString = null;
            // The output is Base64 of IV (16 bytes), then HMAC-SHA256 (32 bytes), then ciphertext.
            // Example: 5 bytes of text pad to one 16-byte block, giving 64 bytes and an
            // 88-character string.
            var encodedBytes = ToBase64bytes(contentToEncrypt);

            using (var content = new MemoryStream(encodedBytes))
            {
                await SaveToStream(content, (encryptedStream) => {

                    if (encryptedStream != null)
                    {
                        encryptedString = Convert.ToBase64String(_storageService.GetBytes(encryptedStream));
                    }
                }, algorithmKey, algorithmDefaultKey, hmacKey, hmacDefaultKey);
            }

            return encryptedString;
        }

        /// <summary>
        /// Decrypt the given content string using the given algorithm and hmac keys.
        /// </summary>
        /// <param name="contentToDecrypt">Base64 encoded encrypted string to decrypt</param>
        /// <param name="algorithmKey">The name of a previously stored key or optional default key for length size</param>
        /// <param name="algorithmDefaultKey">The key to use if nothing has been stored previously</param>
        /// <param name="hmacKey">The name of a previously stored key or optional default key for length size</param>
        /// <param name="hmacDefaultKey">The key to use if nothing has been stored previously</param>
        /// <returns>Decrypted string</returns>
        public async Task<string> DecryptString(string contentToDecrypt, string algorithmKey = "EncryptionKey", byte[] algorithmDefaultKey = null, string hmacKey = "HMacKey", byte[] hmacDefaultKey = null)
        {
            // Invalid Base64 throws FormatException here; this overload catches nothing.
            byte[] fileBytes = Convert.FromBase64String(contentToDecrypt);
            string contents = null;

            await LoadToStream(fileBytes, (decryptStream) => {

                if (decryptStream != null)
                {
                    contents = FromBase64bytes(_storageService.GetBytes(decryptStream));
                }
            }, algorithmKey, algorithmDefaultKey, hmacKey, hmacDefaultKey);

            // Null when the input is empty or its signature does not match the keys.
            return contents;
        }

        /// <summary>
        /// Decrypt the given content string using the given algorithm and key.
        /// </summary>
        /// <param name="contentToDecrypt">Base64 encoded encrypted string to decrypt</param>
        /// <param name="key">The given key to use for decrytion</param>
        /// <returns>Decrypted string</returns>
        public string DecryptString(string contentToDecrypt, string key)
        {
            try
            {
                // This overload expects the IV followed directly by the ciphertext with no
                // signature, and decodes as UTF-8. It therefore does not read the output of
                // EncryptString.
                byte[] encrypted = Convert.FromBase64String(contentToDecrypt);
                // Get the IV from the beginning of the array.
                byte[] iv = new byte[16]; // AES block size
                // Input shorter than 16 bytes throws here and ends in the catch, returning null.
                Array.Copy(encrypted, iv, iv.Length);

                // Extract ciphertext
                byte[] ciphertext = new byte[encrypted.Length - iv.Length];
                Array.Copy(encrypted, iv.Length, ciphertext, 0, ciphertext.Length);

                using (Aes aes = Aes.Create())
                {
                    // The key must decode to 16, 24 or 32 bytes, otherwise the setter throws and
                    // null is returned.
                    aes.Key = Convert.FromBase64String(key); // Must be previously set
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;

                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        // A wrong key or altered ciphertext usually surfaces here as a padding
                        // CryptographicException, which is caught below.
                        byte[] plaintext = decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
                        return Encoding.UTF8.GetString(plaintext);
                    }
                }
            }
            catch (Exception ex)
            {
                // Log or handle exception
                Console.WriteLine("Decryption failed: " + ex.Message);
                // Every failure, including bad Base64, yields null rather than an exception.
                return null;
            }
        }

        /// <summary>
        /// Save the given string to the given path
        /// </summary>
        /// <param name="path">The path to save the file to</param>
        /// <param name="content">The string to save</param>
        /// <returns>val>True</returns>
        public async Task<bool> SaveAsString(string path , string content)
        {
            using (var ms = new MemoryStream(_encryptionManager.TextEncoding.GetBytes(content)))
            {
                return await Save(path, ms);
            }
        }

        /// <summary>
        /// Save the given stream to the given path.
        /// </summary>
        /// <param name="path">The path to save the file to</param>
        /// <param name="content">The stream to save</param>
        /// <returns>val>True</returns>
        public async Task<bool> Save(string path , Stream content)
        {
            bool saved = false;
            await SaveToStream(content, (encryptedStream) => {

                if (encryptedStream != null)
                {
                    // SaveToStream passes a stream unless it throws, so the result is whatever the
                    // storage service reports.
                    saved = _storageService.Save(path, encryptedStream);
                }
            });

            return saved;
        }

        /// <summary>
        /// Load the content of the given file.
        /// </summary>
        /// <param name="path">The path of the file location</param>
        /// <returns>val>byte[] of the file content</returns>
        public async Task<byte[]> Load(string path)
        {
            var fileBytes = _storageService.GetFileAsBytes(path);

            // A missing file returns null without the log entry LoadToStream writes for empty
            // input.
            if(fileBytes == null)
            {
                return null;
            }

            byte[] contents = null;
            await LoadToStream(fileBytes, (decryptStream) => {

                if (decryptStream != null)
                {
                    contents = _storageService.GetBytes(decryptStream);
                }
            });

            return contents;
        }

        /// <summary>
        /// Load the content of the given file and pass into a stream.
        /// </summary>
        /// <param name="path">The path of the file location</param>
        /// <param name="streamCallback">Callback function with the stream passed in</param>
        /// <returns>void</returns>
        public async Task Load(string path, Action<Stream> streamCallback)
        {
            var fileBytes = _storageService.GetFileAsBytes(path);
            // For a missing or empty file the callback is never invoked; only a log entry is
            // written. On a signature mismatch it receives null, and the stream is disposed once
            // the callback returns.
            await LoadToStream(fileBytes, streamCallback);
        }

        /// <summary>
        /// Load the content of the given file to a string.
        /// </summary>
        /// <param name="path">The path of the file location</param>
        /// <returns>val>string of the file content</returns>
        public async Task<string> LoadAsString(string path)
        {
            string? loadedData = null;

            var fileBytes = await Load(path);
            // Null for a missing, empty or unverifiable file.
            if (fileBytes != null && fileBytes.Length > 0)
            {
                loadedData = _encryptionManager.TextEncoding.GetString(fileBytes);
            }

            return loadedData;
        }

        /// <summary>
        /// Save the given content to the given output using the given algorithm and hmac keys.
        /// </summary>
        /// <param name="content">The content to save</param>
        /// <param name="streamCallback">Callback function with the saved stream passed in</param>
        /// <param name="algorithmKey">The name of a previously stored key or optional default key for length size</param>
        /// <param name="algorithmDefaultKey">The key to use if nothing has been stored previously</param>
        /// <param name="hmacKey">The name of a previously stored key or optional default key for length size</param>
        /// <param name="hmacDefaultKey">The key to use if nothing has been stored previously</param>
        /// <returns>void</returns>
        private async Task SaveToStream(Stream content, Action<Stream> streamCallback, string algorithmKey = "EncryptionKey", byte[] algorithmDefaultKey = null, string hmacKey = "HMacKey", byte[] hmacDefaultKey = null)
        {
            // Open the streams.

            using (MemoryStream fileStream = new MemoryStream())
            {
                using (var algorithm = await GetAlgorithm(algorithmKey, algorithmDefaultKey))
                {
                    // A fresh random IV per save makes equal content encrypt differently. It is
                    // stored in clear as the first bytes because decryption needs it.
                    algorithm.GenerateIV();
                    fileStream.Write(algorithm.IV, 0, algorithm.IV.Length);

                    using (var hmac = await GetHMAC(hmacKey, hmacDefaultKey))
                    {
                        // The MAC covers the IV and then the ciphertext, so changing either makes
                        // LoadToStream reject the data.
                        hmac.TransformBlock(algorithm.IV, 0, algorithm.IV.Length, null, 0);

                        using (ICryptoTransform encryptor = algorithm.CreateEncryptor())
                        {
                            using (MemoryStream memoryStream = new MemoryStream())
                            {
                                // Encrypt.

                                CryptoStream? encryptStream = null;

                                try
                                {
                                    encryptStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);

                                    // Rewinds the input, so content must be seekable. A stream
                                    // already read to the end would otherwise encrypt nothing.
                                    content.Position = 0;
                                    await content.CopyToAsync(encryptStream);
                                    // Writes the final padded block. It must come before hashing,
                                    // or the last block would be missing from both the MAC and the
                                    // output.
                                    await encryptStream.FlushFinalBlockAsync();

                                    // GetBuffer can be longer than the data, so only Length bytes
                                    // are hashed.
                                    hmac.TransformFinalBlock(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
                                    var hash = hmac.Hash;
                                    if (hash == null)
                                    {
                                        throw new Exception("Hash is null");
                                    }

                                    // The layout is IV, then MAC, then ciphertext. LoadToStream
                                    // reads in this order, so both must change together.
                                    fileStream.Write(hash, 0, hash.Length);

                                    memoryStream.Position = 0;
                                    await memoryStream.CopyToAsync(fileStream);
                                    fileStream.Position = 0;

                                    // fileStream is disposed after the callback returns, so the
                                    // callback must copy what it needs.
                                    streamCallback(fileStream);
                                    return;
                                }
                                finally
                                {
                                    if (encryptStream != null)
                                        await encryptStream.DisposeAsync();
                                }
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Load the given content to the given output stream using the given algorithm and hmac keys.
        /// </summary>
        /// <param name="fileBytes">The byte array of bytes to load</param>
        /// <param name="streamCallback">Callback function with the saved stream passed in</param>
        /// <param name="algorithmKey">The name of a previously stored key or optional default key for length size</param>
        /// <param name="algorithmDefaultKey">The key to use if nothing has been stored previously</param>
        /// <param name="hmacKey">The name of a previously stored key or optional default key for length size</param>
        /// <param name="hmacDefaultKey">The key to use if nothing has been stored previously</param>
        /// <returns>void</returns>
        private async Task LoadToStream(byte[] fileBytes, Action<Stream> streamCallback, string algorithmKey = "EncryptionKey", byte[] algorithmDefaultKey = null, string hmacKey = "HMacKey", byte[] hmacDefaultKey = null)
        {
            // Null or empty input skips decryption entirely: the callback is never called and only
            // the log entry below is written.
            if (fileBytes?.Length > 0)
            {
                // Open the streams.
                using (MemoryStream fileStream = new MemoryStream(fileBytes))
                {
                using (var algorithm = await GetAlgorithm(algorithmKey, algorithmDefaultKey))
                {
                    // The first 16 bytes, the AES block size, are the IV written by SaveToStream.
                    algorithm.IV = _storageService.GetBytes(fileStream, algorithm.IV.Length);

                    using (var hmac = await GetHMAC(hmacKey, hmacDefaultKey))
                    {
                        hmac.TransformBlock(algorithm.IV, 0, algorithm.IV.Length, null, 0);

                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            // HashSize is 256 bits, so the stored MAC is the next 32 bytes; the
                            // rest is ciphertext.
                            byte[] signature = _storageService.GetBytes(fileStream, hmac.HashSize / 8);
                            await fileStream.CopyToAsync(memoryStream);
                            hmac.TransformFinalBlock(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
                            var hash = hmac.Hash;
                            if (hash == null)
                            {
                                throw new Exception("Hash is null");
                            }

                            // The MAC is checked before any decryption, so altered data never
                            // reaches the decryptor.
                            for (int i = 0; i < signature.Length; i++)
                            {
                                if (signature[i] != hash[i])
                                {
                                    // Callers receive null on a mismatch and must handle it.
                                    streamCallback(null);
                                    Loggers.Logger.Exception(new Exception("Load failed: signatures did not match"));
                                    return;
                                }
                            }

                            // CopyToAsync left the position at the end; decryption reads from the
                            // start.
                            memoryStream.Position = 0;

                            using (ICryptoTransform decryptor = algorithm.CreateDecryptor())
                            {
                                CryptoStream? decryptStream = null;
                                try
                                {
                                    // Decryption runs lazily as the callback reads, so a padding
                                    // error would be thrown from inside the callback.
                                    decryptStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
                                    streamCallback(decryptStream);
                                    return;
                                }
                                finally
                                {
                                    if (decryptStream != null)
                                        await decryptStream.DisposeAsync();
                                }
                            }
                        }
                    }
                    }
                }
            }

            // Reached only for null or empty input, as every other path returns or throws.
            Loggers.Logger.Exception(new Exception("Load failed: no content to read"));
        }

        /// <summary>
        /// Retrieve the current algorithm key.
        /// <remarks>If not set then it is created and set to the preferences</remarks>
        /// </summary>
        /// <param name="name">The key name</param>
        /// <param name="keyLength">The length of the key to create</param>
        /// <param name="defaultKey">The key to use instead of generating one</param>
        /// <returns>byte[] of the key</returns>
        protected virtual async Task<byte[]?> GetOrCreateKey(string name, int keyLength, byte[] defaultKey = null)
        {
            byte[]? keyBytes = null;

            // Awaited, so a caller on the UI thread does not block it while another call holds the
            // lock. SemaphoreSlim is not tied to a thread, so releasing it after the awaits below
            // is allowed.
            if (await _semaphore.WaitAsync(_millisecondsSemaphoreDuration))
            {
                try
                {

                    // Lookup order is the in-memory cache, then secure storage or Preferences
                    // depending on IsEncrypted, then a new key.
                    string key = _encryptionManager.GetKey(name);

                    if (String.IsNullOrEmpty(key))
                    {
                        // IsEncrypted decides which store is read. Changing it points the lookup
                        // at the other store, where an earlier key may be absent, and a new one is
                        // then created.
                        key = _encryptionManager.IsEncrypted ? await _secureStorageService.GetString(name) : Preferences.Get(name, null);
                        if (String.IsNullOrEmpty(key))
                        {
                            Loggers.Logger.Debug($"Generating a new encryption key for {name}.");

                            // The default key and keyLength are used only when nothing is stored;
                            // a stored key always wins.
                            if (defaultKey == null)
                            {
                                defaultKey = new byte[keyLength];
                                using (var rng = RandomNumberGenerator.Create())
                                {
                                    rng.GetBytes(defaultKey);
                                }
                            }

                            // Keys are kept as Base64 text because both stores hold strings.
                            key = Convert.ToBase64String(defaultKey);

                            if (_encryptionManager.IsEncrypted)
                            {
                                await _secureStorageService.SetString(name, key);
                            }
                            else
                            {
                                Preferences.Set(name, key);
                            }
                        }

                        // Cached so later calls skip the storage read.
                        _encryptionManager.SaveKey(name, key);
                    }

                    keyBytes = Convert.FromBase64String(key);
                }
                finally
                {
                    _semaphore.Release();
                }
            }

            return keyBytes;
        }

        /// <summary>
        /// Retrieve the current algorithm.
        /// <remarks>If not set then it is created and set to the settings</remarks>
        /// </summary>
        /// <param name="algorithmKey">The key name to use, defaults to EncryptionKey</param>
        /// <param name="defaultKey">Optional default key to use if not set</param>
        /// <returns>SymmetricAlgorithm of the algorithm</returns>
        private async Task<SymmetricAlgorithm> GetAlgorithm(string algorithmKey, byte[] defaultKey = null)
        {
            Aes myAes = Aes.Create();
            // Mode stays at the Aes default, CBC.
            myAes.Padding = PaddingMode.PKCS7;

            // KeySize defaults to 256 bits, so 32 bytes. Aes.Create already holds a random key,
            // which becomes the new key when none is stored. The random generation in
            // GetOrCreateKey is therefore reached only for the HMAC key.
            var keyBytes = await GetOrCreateKey(algorithmKey, myAes.KeySize / 8, defaultKey ?? myAes.Key);
            myAes.Key = keyBytes;

            return myAes;
        }

        /// <summary>
        /// Retrieve the current HMAC algorithm.
        /// </summary>
        /// <param name="hmacKey">The key name to use, defaults to HMacKey</param>
        /// <param name="defaultKey">Optional default key to use if not set</param>
        /// <returns>HMACSHA256 of the algorithm</returns>
        private async Task<HMACSHA256> GetHMAC(string hmacKey, byte[] defaultKey = null)
        {
            // 64 bytes equals the SHA-256 block size, the longest HMAC key used without being
            // hashed first.
            return new HMACSHA256(await GetOrCreateKey(hmacKey, 64, defaultKey));
        }
    }
}
