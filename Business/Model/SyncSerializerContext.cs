using System.Text.Json.Serialization;

namespace Toolbox.Mobile.Business.Model
{
    /// <summary>
    /// JSON of what a sync downloads and keeps: handshakes, organisations, facilities and users.
    /// </summary>
    [JsonSerializable(typeof(HandshakeModel))]
    [JsonSerializable(typeof(List<OrganisationModel>))]
    [JsonSerializable(typeof(FacilityModel))]
    [JsonSerializable(typeof(UserModel))]
    [JsonSerializable(typeof(List<UserModel>))]
    public partial class SyncSerializerContext : JsonSerializerContext
    {
    }
}
