using System.Text.Json;
using System.Text.Json.Serialization;

namespace Toolbox.Mobile.Core.Extensions
{
    public static class DeepCopyExtensions
    {
        /// <summary>
        /// A copy made through the JSON form that <paramref name="context"/> gives the object; what
        /// that form leaves out is left out of the copy.
        /// </summary>
        public static T DeepCopy<T>(this T source, JsonSerializerContext context) where T : class =>
            JsonSerializer.Deserialize(JsonSerializer.Serialize(source, typeof(T), context), typeof(T), context) as T;
    }
}
