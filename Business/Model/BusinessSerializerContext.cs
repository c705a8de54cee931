using System.Text.Json.Serialization;
using Toolbox.Mobile.Business.Managers;

namespace Toolbox.Mobile.Business.Model
{
    [JsonSerializable(typeof(AddressModel))]
    [JsonSerializable(typeof(LovsModel))]
    public partial class BusinessSerializerContext : JsonSerializerContext
    {
    }
}
