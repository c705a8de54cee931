using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Toolbox.Mobile.Core.Common
{
    public static partial class Utilities
    {
        /// <summary>
        /// Serialises <paramref name="obj"/> through <paramref name="ctx"/> as a UTF-8 JSON request
        /// body. A null object gives no body.
        /// </summary>
        public static HttpContent JsonEncodeObj(JsonSerializerContext ctx, object obj)
            => obj == null ? null : new StringContent(JsonSerializer.Serialize(obj, obj.GetType(), ctx), Encoding.UTF8, "application/json");
    }
}
