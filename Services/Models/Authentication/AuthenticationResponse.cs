/*
 * Maps the sign-in service's snake_case JSON reply onto properties through JsonPropertyName. The
 * source-generated context below reads it.
 */
using System.Text.Json.Serialization;

namespace Toolbox.Mobile.Services.Models.Authentication
{
    /// <summary>
    /// The tokens the sign-in service issues.
    /// </summary>
    public class AuthenticationResponse
    {
        /// <summary>
        /// Each JsonPropertyName must match the reply's field exactly, because matching is
        /// case-sensitive by default. A field that does not match leaves its property unset.
        /// </summary>
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; }

        /// <summary>
        /// Seconds the access token lasts.
        /// </summary>
        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonPropertyName("request_user_token")]
        public string RequestUserToken { get; set; }

        [JsonPropertyName("device_key")]
        public string DeviceKey { get; set; }
    }

    [JsonSerializable(typeof(AuthenticationResponse))]
    public partial class AuthenticationSerializerContext : JsonSerializerContext
    {
    }
}
