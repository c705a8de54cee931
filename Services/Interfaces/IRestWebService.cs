/*
 * Declares the program's calls to its server. Both data calls read the reply through the
 * JsonSerializerContext passed in. GetDataAsync takes ready-made HttpContent and headers, while
 * GetDataAuthenticatedAsync takes a request object and optional headers.
 */
using System.Text.Json.Serialization;
using Toolbox.Mobile.Business.Definitions.Enums;

namespace Toolbox.Mobile.Services.Interfaces
{
    /// <summary>
    /// How the program talks to its server.
    /// </summary>
    public interface IRestWebService
    {
        /// <summary>
        /// A null method is allowed; the implementation chooses the HTTP method then.
        /// </summary>
        Task<T> GetDataAsync<T>(JsonSerializerContext ctx, Uri uri, IEnumerable<KeyValuePair<string, string>> headers, HttpContent content, HttpMethod method = null) where T : class;

        Task<T> GetDataAuthenticatedAsync<T>(JsonSerializerContext ctx, Uri uri, object req, HttpMethod method = null, IEnumerable<KeyValuePair<string, string>> headers = null) where T : class;

        Task<bool> CanReachUriAsync(Uri uri, IEnumerable<KeyValuePair<string, string>> headers = null, HttpContent content = null);

        /// <summary>
        /// Reports failure through the returned tuple, with the server's error text beside the
        /// success flag.
        /// </summary>
        Task<(bool success, string error)> Authenticate(string username, string password, string clientId, string clientSecret, string scope, string grantType, AppName appName, string deviceKey);

        /// <summary>
        /// isInvalidKey separates a refused device key from other failures, as
        /// AuthenticationResult.IsInvalid does.
        /// </summary>
        Task<(bool success, string error, bool isInvalidKey)> Reauthenticate();

        Task<bool> DownloadFile(Uri uri, MemoryStream stream);
    }
}
