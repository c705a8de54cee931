/*
 * Wraps the platform SecureStorage.Default store with string and byte accessors, keeping bytes as
 * Base64 text. When a read or write throws, the key is removed and the same call runs again. It
 * repeats only while the removal reports success, otherwise a read gives null and a write gives up
 * silently.
 */
using Toolbox.Mobile.Business.Extensions;
using Toolbox.Mobile.Core.Log.Loggers;
using Toolbox.Mobile.Ui.Services.Interfaces;

namespace Toolbox.Mobile.Ui.Services.Implementations
{
    public class SecureStorageService : ISecureStorageService
    {
        /// <summary>
        /// Returns the bytes decoded from the stored Base64 text, mirroring SetBytes. A missing, empty
        /// or whitespace value gives null, so an empty array stored by SetBytes reads back as null.
        /// </summary>
        public async Task<byte[]> GetBytes(string name)
        {
            var data = await GetString(name);

            if (!string.IsNullOrWhiteSpace(data))
            {
                // Text that is not valid Base64 throws FormatException, which is not caught here.
                return Convert.FromBase64String(data);
            }

            return null;
        }

        public async Task<string> GetString(string name)
        {
            try
            {
                return await SecureStorage.Default.GetAsync(name).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // If the removal fails, the read gives null rather than throwing.
                if (RemoveKey(name))
                {
                    Logger.Info($"SecureStorageService.GetString: Exception when getting value for key:{name}, removed key from store and regetting at {DateTime.Now.ToString("mm:ss.fff")}");
                    return await GetString(name);
                }
                else
                {
                    return null;
                }

            }
        }

        /// <summary>
        /// Clears every stored entry; errors are logged and not rethrown.
        /// </summary>
        public void PurgePreviousInstallation(bool purgeCriticalSettings = false)
        {
            try
            {
                SecureStorage.Default.RemoveAll();
            }
            catch (Exception ex)
            {
                Logger.Error($"PurgePreviousInstallation Error: {ex.Message}");
            }
        }

        public bool RemoveKey(string name)
        {
            try
            {
                return SecureStorage.Default.Remove(name);
            }
            catch (Exception ex)
            {
                Logger.Error($"PurgePreviousInstallation Error: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// The bytes are kept as Base64 text, which GetBytes decodes back.
        /// </summary>
        public async Task SetBytes(string name, byte[] bytes)
        {
            // A null array throws ArgumentNullException here, and an empty array is stored as an
            // empty string.
            var data = Convert.ToBase64String(bytes);

            await SetString(name, data);
        }

        public async Task SetString(string name, string value)
        {
            var retryCount = 0;
            try
            {
                await SecureStorage.Default.SetAsync(name, value).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                retryCount = 1;
            }

            // If the removal fails after a failed write, the value is not stored and no error
            // reaches the caller.
            if (retryCount == 1 && RemoveKey(name))
            {
                Logger.Info($"SecureStorageService.SetString: Exception when setting value for key:{name}, removed key from store and resetting at {DateTime.Now.ToString("mm:ss.fff")}");
                await SetString(name, value);
            }
        }
    }
}
