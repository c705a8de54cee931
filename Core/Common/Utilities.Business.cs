using System.Text.Json.Serialization;
using Toolbox.Mobile.Core.Extensions;

namespace Toolbox.Mobile.Core.Common
{
    public static partial class Utilities
    {
        /// <summary>
        /// A copy that shares no instance with the source, made through its JSON form.
        /// </summary>
        public static T DeepCopy<T>(JsonSerializerContext ctx, T source) where T : class => source.DeepCopy(ctx);
    }
}
