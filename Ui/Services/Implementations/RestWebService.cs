/*
 * Sends the app's JSON HTTP requests through a client taken from the proxy provider, adds device
 * and app headers, records each call as an analytics timing event, and keeps the session tokens
 * usable. GetDataAuthenticatedAsync checks the stored token expiry and reauthenticates if needed,
 * then adds Authorization and RequestUserToken headers and calls GetDataAsync. GetDataAsync sends
 * through SendHttpAsync and, after a 403, reauthenticates once and swaps those two headers.
 * SendHttpAsync sends up to three times while the response's TransactionStatus holds a fixed error
 * code, waiting three seconds between tries. Authenticate and Reauthenticate pass this instance to
 * the authentication service, with device strings cleaned by SafeHeaderString. Rebuilt headers
 * take whatever tokens the settings service holds after reauthentication.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Text.Json;
using Toolbox.Mobile.Business.Definitions.Enums;
using Toolbox.Mobile.Business.Mappers;
using Toolbox.Mobile.Core;
using Toolbox.Mobile.Core.Common;
using Toolbox.Mobile.Core.Log;
using Toolbox.Mobile.Core.Log.Loggers;
using Toolbox.Mobile.Services;
using Toolbox.Mobile.Services.Exceptions;
using Toolbox.Mobile.Services.Extensions;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Services.Models.Analytics.Event.Timing;
using Toolbox.Mobile.Services.Models.EnumTypes;
using System.Text.Json.Serialization;

namespace Toolbox.Mobile.Ui.Services.Implementations
{
    public partial class RestWebService : IRestWebService
    {
        public RestWebService(
            IConnectivityState connectivityState,
            IHardwareService hardwareService,
            ISettingService settingsService,
            IAnalyticsService analyticsService,
            IProxyInfoProvider proxyInfoProvider,
            EnvironmentHelper environmentHelper,
            IAuthenticationService authenticationService)
        {
            this.connectivityState = connectivityState;
            this.hardwareService = hardwareService;
            this.settingsService = settingsService;
            this.analyticsService = analyticsService;
            this.proxyInfoProvider = proxyInfoProvider;
            this.environmentHelper = environmentHelper;
            this.authenticationService = authenticationService;
        }

        /// <summary>
        /// Each pattern matches a run of one or more of its characters, so SafeHeaderString
        /// replaces the whole run with one character; for example "a::b" becomes "a-b". A match
        /// that runs past the 2000 ms timeout throws RegexMatchTimeoutException.
        /// </summary>
        [GeneratedRegex("[|:~_+=]+", RegexOptions.None, 2000)]
        private static partial Regex CharactersToDashRegex();

        [GeneratedRegex("[\\[<{]+", RegexOptions.None, 2000)]
        private static partial Regex OpeningBracketsRegex();

        [GeneratedRegex("[\\]>}]+", RegexOptions.None, 2000)]
        private static partial Regex ClosingBracketsRegex();

        /// <summary>
        /// '~' and '+' are also in CharactersToDashRegex, which runs first, so this pattern never
        /// sees them.
        /// </summary>
        [GeneratedRegex("[,+*;$%~!@#%^&*]+", RegexOptions.None, 2000)]
        private static partial Regex CharactersToDotRegex();

        /// <summary>
        /// Only backslash, double quote, slash and ÷ can still match here, because square brackets
        /// were already replaced by the bracket patterns.
        /// </summary>
        [GeneratedRegex("[\\\\\\[\\]\"/÷]+", RegexOptions.None, 2000)]
        private static partial Regex CharactersToQuestionMarkRegex();

        private HttpClient GetHttpClient() => proxyInfoProvider.GetHttpClient();

        /// <summary>
        /// Only a 403 from a URL other than the reauthentication endpoint counts, so a 403 from
        /// that endpoint is not answered with another reauthentication. The setting is parsed into
        /// a Uri only when the status is 403. A value that is not an absolute URI then throws
        /// UriFormatException.
        /// </summary>
        private bool ShouldReAuthenticate(HttpStatusCode statusCode, Uri uri) => statusCode == HttpStatusCode.Forbidden && uri != new Uri(environmentHelper.ReAuthenticateServiceRestUrl);

        /// <summary>
        /// Sends with POST when no method is given. A success body is deserialized to T through the
        /// given serializer context, and a JSON null body gives null. Any other status throws:
        /// InternalServerException for 500, a plain Exception otherwise.
        /// </summary>
        public async Task<T> GetDataAsync<T>(
            JsonSerializerContext ctx,
            Uri uri,
            IEnumerable<KeyValuePair<string, string>> headers,
            HttpContent content,
            HttpMethod method = null) where T : class
        {
            // This check runs before any send, so no timing event is logged for an offline call.
            if (!connectivityState.IsOnline)
            {
                throw new NotConnectedException("App is not online");
            }

            // send request
            var maxRetries = 1; // number of attempts for a retry
            // The loop sends at most twice. Trace: a 403 drops maxRetries from 1 to 0, and
            // reauthentication succeeds, so the request is resent. A second 403 cannot retry
            // again, so it reaches the error branch and throws "HTTP error Forbidden ...".
            bool retry;
            HttpResponseMessage response;
            do
            {
                retry = false;
                response = await SendHttpAsync(uri, headers, content, method ?? HttpMethod.Post).ConfigureAwait(false);

                // check response for auto reauthentication
                if (maxRetries > 0 && ShouldReAuthenticate(response.StatusCode, uri))
                {
                    maxRetries--;
                    (retry, _, _) = await Reauthenticate().ConfigureAwait(false);
                    // update headers containing sso token
                    if (retry)
                    {
                        // The copy leaves the caller's sequence untouched. The loop walks the
                        // original headers, so removing from the copy while looping is allowed.
                        // Remove drops the first pair equal in both key and value. Replacements go
                        // to the end, and only headers already present are replaced, so a request
                        // sent without tokens is resent without them.
                        var updatedHeaders = new List<KeyValuePair<string, string>>(headers);
                        foreach (var header in headers)
                        {
                            if (header.Key == "Authorization")
                            {
                                updatedHeaders.Remove(header);
                                updatedHeaders.Add(new KeyValuePair<string, string>("Authorization", "Bearer " + settingsService.AccessToken));
                            }
                            else if (header.Key == "RequestUserToken")
                            {
                                updatedHeaders.Remove(header);
                                updatedHeaders.Add(new KeyValuePair<string, string>("RequestUserToken", settingsService.RequestUserToken));
                            }
                        }
                        headers = updatedHeaders;
                    }
                }
            }
            while (retry);

            // The body is read before the status check so it can be logged and put into the error
            // message.
            string responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            Logger.Debug(() => $"Response: {uri}\n {responseString}");

            if (response.IsSuccessStatusCode)
            {
                return JsonSerializer.Deserialize(responseString, typeof(T), ctx) as T;
            }
            else
            {
                // For example, a 404 with an empty body gives "HTTP error NotFound - response:
                // <Empty response>".
                var message = $"HTTP error {response.StatusCode} - response: {(string.IsNullOrEmpty(responseString) ? "<Empty response>" : responseString)}";
                if (response.StatusCode == HttpStatusCode.InternalServerError)
                {
                    throw new InternalServerException(message);
                }
                else
                {
                    throw new Exception(message);
                }
            }
        }

        /// <summary>
        /// Sends a GET and reports whether the status was a success. The result is false when
        /// offline or on any exception, which is logged here and not rethrown.
        /// </summary>
        public async Task<bool> CanReachUriAsync(Uri uri, IEnumerable<KeyValuePair<string, string>> headers = null, HttpContent content = null)
        {
            var success = false;

            if (connectivityState.IsOnline)
            {
                try
                {
                    var response = await SendHttpAsync(uri, headers, content, HttpMethod.Get).ConfigureAwait(false);
                    success = response.IsSuccessStatusCode;
                }
                catch (Exception e)
                {
                    Logger.Error($"error on HealthCheck service is {e}");
                }
            }

            return success;
        }

        /// <summary>
        /// Request failures are logged and give null, including offline, HTTP error and
        /// deserialization failures. A failed reauthentication instead throws
        /// ServiceUnauthorisedException. Encoding req happens outside the try block, so a
        /// serialization error propagates.
        /// </summary>
        public async Task<T> GetDataAuthenticatedAsync<T>(
            JsonSerializerContext ctx,
            Uri uri,
            object req,
            HttpMethod method = null,
            IEnumerable<KeyValuePair<string, string>> headers = null) where T : class
        {
            // The expiry is compared with local DateTime.Now, so it is treated as local time. For
            // example, an expiry of 10:00 checked at 10:01 triggers reauthentication, as does a
            // blank access token or user token.
            var tryReauthentication = settingsService.AccessTokenExpiry < DateTime.Now
                                      || string.IsNullOrWhiteSpace(settingsService.AccessToken)
                                      || string.IsNullOrWhiteSpace(settingsService.RequestUserToken);
            if (tryReauthentication)
            {
                // if access token expired, we need to re-validate the current session
                tryReauthentication = !(await Reauthenticate().ConfigureAwait(false)).Item1;
            }

            // At this point the flag is true only when reauthentication was needed and reported no
            // success. Exceptions thrown by Reauthenticate itself propagate.
            if (tryReauthentication)
            {
                Logger.Error(() => "Reauthenticate: Failed to reauthenticate.");
                throw new ServiceUnauthorisedException();
            }

            // Send request and return response
            var content = Utilities.JsonEncodeObj(ctx, req);
            try
            {
                // Caller headers come first and the token headers are appended. If the caller also
                // passed Authorization or RequestUserToken, the list holds two entries with that
                // key.
                var newHeaders = new List<KeyValuePair<string, string>>();
                if (headers != null)
                {
                    newHeaders.AddRange(headers);
                }
                newHeaders.Add(new KeyValuePair<string, string>("Authorization", string.Format("Bearer {0}", settingsService.AccessToken)));
                newHeaders.Add(new KeyValuePair<string, string>("RequestUserToken", settingsService.RequestUserToken));                

                return await GetDataAsync<T>(ctx, uri, newHeaders, content, method).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, e);
                return null;
            }
        }

        /// <summary>
        /// Builds the Basic credential from "username:password" encoded as ISO-8859-1 and then
        /// Base64. For example, "ab" and "cd" give "ab:cd", which becomes "YWI6Y2Q=". Characters
        /// outside Latin-1 go through the encoding's fallback. When a mock scenario is set, the
        /// stored access token is sent instead.
        /// </summary>
        public async Task<(bool success, string error)> Authenticate(
            string username,
            string password,
            string clientId,
            string clientSecret,
            string scope,
            string grantType,
            AppName appName,
            string deviceKey)
        {
            try
            {
                var authorisationBasicHeaderValue = !string.IsNullOrWhiteSpace(settingsService.MockScenario)
                    ? settingsService.AccessToken
                    : Convert.ToBase64String(System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(username + ":" + password));
                var deviceId = SafeHeaderString(hardwareService.DeviceId);
                var deviceDescription = SafeHeaderString(hardwareService.DeviceDescription);
                var operatingSystem = SafeHeaderString(hardwareService.OperatingSystem);
                String appNamePassed = AppNameMapper.ToDescriptionString(appName);

                var response = await authenticationService
                                    .Authenticate(this, deviceId, deviceDescription, operatingSystem, authorisationBasicHeaderValue, clientId, clientSecret, scope, grantType, appNamePassed, deviceKey)
                                    .ConfigureAwait(false);
                // The login name is stored only after a successful authentication.
                if (response.Success)
                {
                    settingsService.UserLogin = username;
                }
                return (response.Success, response.Error);
            }
            catch (InternalServerException ise)
            {
                // Both catch blocks log and rethrow. A 500 from the token request only gets its
                // own log prefix.
                Logger.Error(() => $"InternalServerError: Could not get authentication tokens: {ise.Message}");
                Logger.Log(LogLevel.Error, ise);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error(() => $"Error: Could not get authentication tokens: {ex.Message}");
                Logger.Log(LogLevel.Error, ex);
                throw;
            }
        }

        /// <summary>
        /// Sends no credentials, only the stored device key and the cleaned device strings.
        /// Exceptions from the authentication service are not caught here.
        /// </summary>
        public async Task<(bool success, string error, bool isInvalidKey)> Reauthenticate()
        {
            var deviceId = SafeHeaderString(hardwareService.DeviceId);
            var deviceDescription = SafeHeaderString(hardwareService.DeviceDescription);
            var operatingSystem = SafeHeaderString(hardwareService.OperatingSystem);
            var deviceKey = settingsService.DeviceKey;

            var response = await authenticationService
                                        .Reauthenticate(this, deviceId, deviceDescription, operatingSystem, deviceKey)
                                        .ConfigureAwait(false);
            return (response.Success, response.Error, response.IsInvalid);
        }

        /// <summary>
        /// Builds a fresh request for each attempt, adds the caller's headers and then the fixed
        /// ones, and sends it. Exceptions become NotConnectedException unless they are a
        /// WebException carrying a response. The timing event is stopped in every case once the try
        /// block is entered.
        /// </summary>
        private async Task<HttpResponseMessage> SendHttpAsync(Uri uri, IEnumerable<KeyValuePair<string, string>> headers, HttpContent content, HttpMethod httpMethod)
        {
            Logger.Debug(() => $"SendHttpAsync: HttpMethod:{httpMethod} Uri:{uri.PathAndQuery}");
            // The cast and Start run before the try block. So an InvalidCastException here, or any
            // failure to start, propagates unwrapped and skips the finally block.
            var apiTimingEvent = (APITimingEvent)analyticsService.LogEvent(AnalyticsTypeServiceModel.Timing, null, uri.ToString());
            apiTimingEvent.Start();
            HttpResponseMessage response = null;
            try
            {
                // Trace: attempt 1 finds the error code, waits 3 s, and sends attempt 2. Attempt 2
                // also finds it, waits, and sends attempt 3. That raises attempt to 4, which is
                // past maxRetries, so the loop breaks and returns the third response even though
                // it still holds the error. At most three sends and two waits take place.
                const int maxRetries = 3;
                int attempt = 1;

                do
                {
                    // The request message can only be sent once, so we need to recreate it for the retry
                    HttpRequestMessage request = new HttpRequestMessage()
                    {
                        RequestUri = uri,
                        Method = httpMethod ?? HttpMethod.Get,
                        Content = content
                    };

                    // X-PlatformRelease is the only fixed header added only when absent. The
                    // others are upserted after the caller's headers.
                    if (headers != null)
                    {
                        foreach (var header in headers)
                        {
                            request.Headers.UpsertHeader(header.Key, header.Value);
                        }
                    }

                    string appVersion = hardwareService.AppVersion;
                    string platform = hardwareService.Platform;
                    string osVersion = hardwareService.OperatingSystemVersion;
                    string appName = settingsService.AppName;
                    string mockScenario = settingsService.MockScenario;
                    if (!string.IsNullOrEmpty(mockScenario))
                    {
                        request.Headers.UpsertHeader("MockScenario", mockScenario);
                    }

                    // Add default headers
                    request.Headers.UpsertHeader("SourceID", appName);
                    request.Headers.UpsertHeader("ApplicationVersion", appVersion);
                    request.Headers.UpsertHeader("OperatingSystem", platform);
                    request.Headers.UpsertHeader("OperatingSystemVersion", osVersion);
                    // A new correlation ID is made on every attempt, so each resend carries a
                    // different ID.
                    request.Headers.UpsertHeader("X-CorrelationID", Guid.NewGuid().ToString());

                    var subEnvironment = GetSubEnvironment();
                    // The sub-environment header is skipped when the setting is blank or the
                    // caller already supplied X-PlatformRelease.
                    if (!string.IsNullOrWhiteSpace(subEnvironment) && !request.Headers.Contains("X-PlatformRelease"))
                    {
                        request.Headers.UpsertHeader("X-PlatformRelease", subEnvironment);
                    }

                    if (Logger.IsEnabledFor(LogLevel.Debug))
                    {
                        // The request body is read synchronously with .Result, and only when debug
                        // logging is enabled.
                        var rContent = (request.Content == null) ? "" : request.Content?.ReadAsStringAsync().Result;
                        Logger.Debug(() => $"Request: {request.Method} {request.RequestUri} : {rContent}");
                    }

                    // This is logged on every attempt, including the first as "Retry Attempt 1".
                    Logger.Warn(() => $"Retry Attempt {attempt}");
                    var httpClient = GetHttpClient();
                    response = await httpClient.SendAsync(request).ConfigureAwait(false);

                    // With SendAsync's default completion option the content is buffered, so
                    // GetDataAsync can read the body again later.
                    var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // An empty or unparseable body counts as not having the error code, which ends
                    // the loop.
                    var invalidCall = TryHasErrorCodeInTransactionStatusResponse(responseContent, "SBL-DAT-00523");

                    if (!invalidCall)
                    {
                        break;
                    }

                    Logger.Warn(() => $"Concurrency error found on attempt {attempt}");

                    attempt++;
                    if (attempt > maxRetries)
                    {
                        Logger.Warn(() => $"Max retries reached.");
                        break;
                    }

                    await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                } while (attempt <= maxRetries);

                // The response is returned whatever its status; the caller decides what a failure
                // status means.
                return response;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex);
                // A WebException with a response is logged with its status and rethrown unchanged.
                // Every other exception, such as HttpRequestException or a timeout, is wrapped in
                // NotConnectedException.
                if (ex is WebException webException && webException.Response != null)
                {
                    using (HttpWebResponse res = (HttpWebResponse)webException.Response)
                    {
                        Logger.Error($"The server returned '{res.StatusDescription}' with the status code '{res.StatusCode} ({(int)res.StatusCode:d})'.");
                        throw;
                    }
                }
                else
                {
                    throw new NotConnectedException(ex);
                }
            }
            finally
            {
                // The response is null only when the first send threw. If a later attempt throws,
                // the variable still holds the earlier response, so that attempt's status is
                // recorded.
                if (response != null)
                {
                    string url = uri.ToString();
                    Logger.Debug(() => $"Completed Send Async. Response code for {url} is {response.StatusCode}");
                    apiTimingEvent.Update(response.StatusCode);
                }

                apiTimingEvent.Stop();
            }
        }

        /// <summary>
        /// Null or whitespace input is returned unchanged. Otherwise the characters are replaced by
        /// the patterns in order, then an ASCII round trip turns any non-ASCII character into '?'.
        /// For example, "Pixel|7 [Pro]~é" becomes "Pixel-7 (Pro)-?".
        /// </summary>
        private static string? SafeHeaderString(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return raw;
            }

            var temp = CharactersToDashRegex().Replace(raw, "-");
            temp = OpeningBracketsRegex().Replace(temp, "(");
            temp = ClosingBracketsRegex().Replace(temp, ")");
            temp = CharactersToDotRegex().Replace(temp, ".");
            temp = CharactersToQuestionMarkRegex().Replace(temp, "?");

            var bytes = System.Text.Encoding.ASCII.GetBytes(temp);

            return System.Text.Encoding.ASCII.GetString(bytes);
        }

        private string GetSubEnvironment()
        {
            return settingsService.SubEnvironment;
        }

        /// <summary>
        /// Copies the whole body into the caller's stream and leaves its position after the copied
        /// bytes. It returns true only when the copy completes. GetStreamAsync throws
        /// HttpRequestException for a non-success status, which is logged and gives false.
        /// Exception types not caught here propagate.
        /// </summary>
        public async Task<bool> DownloadFile(Uri uri, MemoryStream stream)
        {
            var httpClient = GetHttpClient();
            try
            {
                using (Stream s = await httpClient.GetStreamAsync(uri))
                {
                    await s.CopyToAsync(stream);
                    return true;
                }
            }
            catch (WebException webException)
            {
                // A WebException without a response skips this branch and reaches the final return
                // false.
                if (webException.Response != null)
                {
                    using (HttpWebResponse res = (HttpWebResponse)webException.Response)
                    {
                        Logger.Info($"The server returned '{res.StatusDescription}' " +
                                    $"with the status code '{res.StatusCode} ({(int)res.StatusCode:d})' " +
                                    $"Msg:{webException.Message}.");
                    }

                    return false;
                }
            }
            catch (HttpRequestException httpException)
            {                
                // The inner message is appended straight after the outer one, with no separator.
                var innerMessage = string.Empty;
                if (httpException.InnerException != null)
                {
                    innerMessage = httpException.InnerException.Message;
                }

                Logger.Info($"DownloadFile with uri {uri} threw an HttpRequestException: {httpException.Message}{innerMessage}");
            }
            catch (OperationCanceledException operationCanceledException)
            {
                // Both branches log and return false; the branches differ only in the wrapping
                // message.
                if (operationCanceledException.CancellationToken.IsCancellationRequested)
                {
                    Logger.Exception(new Exception("DownloadFile operation was cancelled", operationCanceledException));
                }
                else
                {
                    Logger.Exception(operationCanceledException);
                }

                return false;
            }

            // Reached after an HttpRequestException or a WebException without a response.
            return false;
        }

        /// <summary>
        /// Any JSON parse failure is swallowed and counts as no error code.
        /// </summary>
        private static bool TryHasErrorCodeInTransactionStatusResponse(string responseContent, string errorCode)
        {
            if (string.IsNullOrWhiteSpace(responseContent))
            {
                return false;
            }

            try
            {
                using var document = JsonDocument.Parse(responseContent);
                return ContainsErrorCodeInTransactionStatus(document.RootElement, errorCode);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Searches depth first. In an object, the first property named exactly "TransactionStatus"
        /// decides that object's result: a case-insensitive Contains on the value's raw JSON, so
        /// nested or partial matches count. Sibling properties after it are not searched. For
        /// example, {"A":{"TransactionStatus":"ok","X":{"TransactionStatus":"&lt;code&gt;"}}}
        /// returns false for A, and the root goes on to its other properties.
        /// </summary>
        private static bool ContainsErrorCodeInTransactionStatus(JsonElement element, string errorCode)
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in element.EnumerateObject())
                {
                    if (property.NameEquals("TransactionStatus"))
                    {
                        var rawText = property.Value.GetRawText();
                        return rawText.Contains(errorCode, StringComparison.OrdinalIgnoreCase);
                    }

                    if (ContainsErrorCodeInTransactionStatus(property.Value, errorCode))
                    {
                        return true;
                    }
                }

                return false;
            }

            if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in element.EnumerateArray())
                {
                    if (ContainsErrorCodeInTransactionStatus(item, errorCode))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Set once in the constructor without null checks, so a null dependency shows up only when
        /// it is first used.
        /// </summary>
        private readonly IConnectivityState connectivityState;
        private readonly IHardwareService hardwareService;
        private readonly ISettingService settingsService;
        private readonly IAnalyticsService analyticsService;
        private readonly IProxyInfoProvider proxyInfoProvider;
        private readonly EnvironmentHelper environmentHelper;
        private readonly IAuthenticationService authenticationService;
    }
}
