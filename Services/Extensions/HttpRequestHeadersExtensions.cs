using System.Net.Http.Headers;

namespace Toolbox.Mobile.Services.Extensions
{
    public static class HttpRequestHeadersExtensions
    {
        /// <summary>
        /// Sets the header to the one value given, replacing any value it had.
        /// </summary>
        public static void UpsertHeader(this HttpRequestHeaders headers, string name, string value)
        {
            headers.Remove(name);
            headers.TryAddWithoutValidation(name, value);
        }
    }
}
