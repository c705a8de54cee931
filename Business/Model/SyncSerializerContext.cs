using System.Text.Json.Serialization;

namespace Toolbox.Mobile.Business.Model
{
    /// <summary>
    /// JSON of what a sync downloads and keeps: handshakes, organisations and facilities.
    /// </summary>
    [JsonSerializable(typeof(HandshakeRequestModel))]
    [JsonSerializable(typeof(HandshakeModel))]
    [JsonSerializable(typeof(List<OrganisationModel>))]
    [JsonSerializable(typeof(FacilityModel))]
    public partial class SyncSerializerContext : JsonSerializerContext
    {
    }
}
