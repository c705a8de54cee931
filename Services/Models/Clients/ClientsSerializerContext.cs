using System.Text.Json.Serialization;
using Toolbox.Mobile.Services.Models.Attachments;
using Toolbox.Mobile.Services.Models.VerificationCodes;
using Toolbox.Mobile.Services.Models.WalletCheck;

namespace Toolbox.Mobile.Services.Models.Clients
{
    /// <summary>
    /// JSON of the client and attachment services' requests and responses.
    /// </summary>
    [JsonSerializable(typeof(AgedCareClientServiceModel))]
    [JsonSerializable(typeof(List<AgedCareClientServiceModel>))]
    [JsonSerializable(typeof(RegisterClientResultServiceModel))]
    [JsonSerializable(typeof(List<ClientNoteServiceModel>))]
    [JsonSerializable(typeof(ClientWalletCheckServiceModel))]
    [JsonSerializable(typeof(ClientWalletCheckResultServiceModel))]
    [JsonSerializable(typeof(GenerateVerificationCodeServiceModel))]
    [JsonSerializable(typeof(ValidateVerificationCodeServiceModel))]
    [JsonSerializable(typeof(List<AttachmentServiceModel>))]
    public partial class ClientsSerializerContext : JsonSerializerContext
    {
    }
}
