using System.Text.Json;
using System.Text.Json.Serialization;

namespace Toolbox.Mobile.Core.Common
{
    public static partial class Utilities
    {
        /// <summary>
        /// A copy that shares no instance with the source, made through its JSON form.
        /// </summary>
        public static T DeepCopy<T>(JsonSerializerContext ctx, T source) where T : class
        {
            return source is null ? null : JsonSerializer.Deserialize(JsonSerializer.Serialize(source, typeof(T), ctx), typeof(T), ctx) as T;
        }
    }
}
