using System.Collections.Concurrent;
using System.Text;

namespace Toolbox.Mobile.Business.Managers
{
    /// <summary>
    /// Holds the encryption settings and caches the keys that the encryption service has loaded.
    /// </summary>
    public class EncryptionManager
    {
        private readonly ConcurrentDictionary<string, string> _keys = new();

        public Encoding TextEncoding { get; set; } = Encoding.UTF8;

        /// <summary>
        /// True keeps the keys in secure storage, false in Preferences.
        /// </summary>
        public bool IsEncrypted { get; set; } = true;

        public string GetKey(string name) => _keys.TryGetValue(name, out var key) ? key : null;

        public void SaveKey(string name, string key) => _keys[name] = key;
    }
}
