/*
 * Mapperly generates these mappings between the server's client models and the business models.
 * Property names match regardless of case, and a property with no counterpart is left out rather
 * than reported. The client id and address list have different names on each side, so MapProperty
 * renames them in both directions. Related clients go through the private MapRelatedClient pair,
 * which renames ClientId in the same way.
 */
using Riok.Mapperly.Abstractions;
using Toolbox.Mobile.Business.Model;
using Toolbox.Mobile.Services.Models.Attachments;
using Toolbox.Mobile.Services.Models.Clients;
using Toolbox.Mobile.Services.Models.VerificationCodes;
using Toolbox.Mobile.Services.Models.WalletCheck;

namespace Toolbox.Mobile.Business.Mappers
{
    /// <summary>
    /// Between the clients as the server gives them and the business models.
    /// </summary>
    [Mapper(PropertyNameMappingStrategy = PropertyNameMappingStrategy.CaseInsensitive, RequiredMappingStrategy = RequiredMappingStrategy.None)]
    public static partial class ClientMapper
    {
        /// <summary>
        /// ClientId fills Id and StructuredAddresses fills Addresses; every other property pairs by
        /// name, ignoring case.
        /// </summary>
        [MapProperty(nameof(AgedCareClientServiceModel.ClientId), nameof(ClientModel.Id))]
        [MapProperty(nameof(AgedCareClientServiceModel.StructuredAddresses), nameof(ClientModel.Addresses))]
        public static partial ClientModel ToClientModel(this AgedCareClientServiceModel client);

        /// <summary>
        /// Reverses ToClientModel, with the same two renames turned round.
        /// </summary>
        [MapProperty(nameof(ClientModel.Id), nameof(AgedCareClientServiceModel.ClientId))]
        [MapProperty(nameof(ClientModel.Addresses), nameof(AgedCareClientServiceModel.StructuredAddresses))]
        public static partial AgedCareClientServiceModel ToAgedCareClientServiceModel(this ClientModel client);

        /// <summary>
        /// A note from the server is on the server.
        /// </summary>
        [MapValue(nameof(ClientNoteModel.Uploaded), true)]
        public static partial ClientNoteModel ToClientNoteModel(this ClientNoteServiceModel note);

        /// <summary>
        /// Has no renames, so every property pairs by name, ignoring case.
        /// </summary>
        public static partial AttachmentModel ToAttachmentModel(this AttachmentServiceModel attachment);

        public static partial WalletCheckServiceModel ToWalletCheckServiceModel(this WalletCheckModel walletCheck);

        public static partial GenerateVerificationCodeModel ToGenerateVerificationCodeModel(this GenerateVerificationCodeServiceModel result);

        public static partial ValidateVerificationCodeModel ToValidateVerificationCodeModel(this ValidateVerificationCodeServiceModel result);

        /// <summary>
        /// Nullable on both sides, so a null result maps to null.
        /// </summary>
        public static partial RegisterClientResultModel? ToRegisterClientResultModel(this RegisterClientResultServiceModel? result);

        /// <summary>
        /// Maps a related client's ClientId to Id. It is private, so the generated mappings in this
        /// class are its only callers.
        /// </summary>
        [MapProperty(nameof(RelatedClientServiceModel.ClientId), nameof(ClientModel.Id))]
        private static partial ClientModel MapRelatedClient(RelatedClientServiceModel client);

        /// <summary>
        /// Reverses the related-client mapping, writing Id back as ClientId.
        /// </summary>
        [MapProperty(nameof(ClientModel.Id), nameof(RelatedClientServiceModel.ClientId))]
        private static partial RelatedClientServiceModel MapRelatedClient(ClientModel client);
    }
}
