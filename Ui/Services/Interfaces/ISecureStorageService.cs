namespace Toolbox.Mobile.Ui.Services.Interfaces
{
    /// <summary>
    /// Strings and bytes kept in the platform's secure storage.
    /// </summary>
    public interface ISecureStorageService
    {
        Task<byte[]> GetBytes(string name);
        Task<string> GetString(string name);
        void PurgePreviousInstallation(bool purgeCriticalSettings = false);
        bool RemoveKey(string name);
        Task SetBytes(string name, byte[] bytes);
        Task SetString(string name, string value);
    }
}
