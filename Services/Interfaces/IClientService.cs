/*
 * Declares the client calls made to the server. It can fetch one client by any of three kinds of
 * id, search clients by a query, find likely duplicates by name and birth date, register and
 * update clients, submit wallet checks, and send and validate verification codes. It can also read
 * a client's notes. Every call is asynchronous and returns the server's models from the Clients,
 * WalletCheck and VerificationCodes namespaces.
 */
using Toolbox.Mobile.Services.Models.Clients;
using Toolbox.Mobile.Services.Models.VerificationCodes;
using Toolbox.Mobile.Services.Models.WalletCheck;

namespace Toolbox.Mobile.Services.Interfaces
{
    /// <summary>
    /// The server's clients.
    /// </summary>
    public interface IClientService
    {
        Task<AgedCareClientServiceModel> GetClientAsync(string acgId);
        Task<AgedCareClientServiceModel> GetClientByClientIdAsync(string clientId);
        Task<AgedCareClientServiceModel> SearchClientDetailAsync(string id);
        Task<List<AgedCareClientServiceModel>> SearchClientsAsync(string queryString);
        Task<List<AgedCareClientServiceModel>> FindDuplicatesAsync(string firstName, string lastName, DateTimeOffset? birthDate);
        /// <summary>
        /// The result carries the server's new ClientId and AgedCareID, or IsRetryRequired when the
        /// client has to be sent again.
        /// </summary>
        Task<RegisterClientResultServiceModel> RegisterClientAsync(AgedCareClientServiceModel client);

        /// <summary>
        /// False when the server refuses the update, e.g. for a stale row version.
        /// </summary>
        Task<bool> UpdateClientDetailsAsync(AgedCareClientServiceModel client);
        Task<ClientWalletCheckResultServiceModel> SubmitWalletCheckAsync(ClientWalletCheckServiceModel walletCheck);
        Task<GenerateVerificationCodeServiceModel> GenerateVerificationCodeAsync(string clientId);
        /// <summary>
        /// Checks a code against the client, after GenerateVerificationCodeAsync had the server
        /// make and send one.
        /// </summary>
        Task<ValidateVerificationCodeServiceModel> ValidateVerificationCodeAsync(string clientId, string code);
        Task<List<ClientNoteServiceModel>> GetClientNotesAsync(string clientId);
    }
}
