using System.Text.Json.Serialization;

namespace Toolbox.Mobile.Data.Assessments
{
    /// <summary>
    /// JSON of the clients kept on the device; a relationship may lead back to its own client.
    /// </summary>
    [JsonSourceGenerationOptions(ReferenceHandler = JsonKnownReferenceHandler.Preserve)]
    [JsonSerializable(typeof(ClientDataModel))]
    public partial class ClientsDataSerializerContext : JsonSerializerContext
    {
    }
}
