/*
 * Integration tests that drive the app's REST and connectivity services against a stub server and
 * a stub phone platform, both reached through TestApp. TestNetwork signs the device in. It fakes
 * losing and regaining the network by switching the platform's NetworkAccess and pointing the
 * internet check at a closed port or back at the server, then polls the connectivity state until
 * it settles. The services and settings come from TestApp. Any test that changes a setting, an
 * event subscription or the network restores it in a finally block, so the next test starts online
 * and authenticated.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Serialization;
using Microsoft.Maui.Networking;
using Stubs.Platform;
using Stubs.Server;
using Toolbox.Mobile.Business.Definitions.Enums;
using Toolbox.Mobile.Services;
using Toolbox.Mobile.Services.Exceptions;
using Toolbox.Mobile.Services.Interfaces;

namespace Program.Tests;

[JsonSerializable(typeof(Dictionary<string, string>))]
public partial class ConnectivityTestsContext : JsonSerializerContext;

/// <summary>
/// Signs the device in, and takes its network away and back as the platform does.
/// </summary>
internal static class TestNetwork
{
    /// <summary>
    /// Resolved on every read rather than cached, so the closures handed to Poll see the current
    /// state.
    /// </summary>
    private static IConnectivityState State => TestApp.Get<IConnectivityState>();

    /// <summary>
    /// Signs in as a fixed user with fixed client details and returns the service's (success,
    /// error) tuple unchanged. The default password is accepted by the stub; an empty one is
    /// refused.
    /// </summary>
    public static Task<(bool success, string error)> SignIn(string password = "secret")
        => TestApp.Get<IRestWebService>().Authenticate("assessor", password, "toolbox-mobile", "client-secret", "openid", "password", AppName.Toolbox, null);

    /// <summary>
    /// The network goes, and with it the internet check's host.
    /// </summary>
    public static async Task GoOffline()
    {
        // With the internet check aimed at a port where nothing listens, that check cannot succeed
        // while the device is meant to be offline.
        TestApp.Get<ISettingService>().SetSetting("InternetCheckHost", ClosedAddress(), false);
        PhonePlatform.Connectivity.NetworkAccess = NetworkAccess.None;
        // Offline means all four flags have cleared, authentication included. Poll returns its
        // last read, so if the state never settles within 30 seconds this assertion fails the test
        // instead of letting it hang.
        Assert.True(await Poll(() => !State.IsOnline && !State.HasInternet && !State.HasHealthAccess && !State.HasAuthentication, done => done));
    }

    /// <summary>
    /// The network comes back; a signed-in device's checks end with its re-authentication.
    /// </summary>
    public static async Task GoOnline()
    {
        // The internet check host goes back to the stub server before the network returns, so the
        // checks started by the change can succeed.
        TestApp.Get<ISettingService>().SetSetting("InternetCheckHost", TestApp.ServerAddress, false);
        PhonePlatform.Connectivity.NetworkAccess = NetworkAccess.Internet;
        // Only HasAuthentication is awaited, because re-authentication is the end of the chain of
        // checks.
        Assert.True(await Poll(() => State.HasAuthentication, done => done));
    }

    /// <summary>
    /// A loopback address where nothing listens.
    /// </summary>
    public static string ClosedAddress()
    {
        // Port 0 asks the operating system for a free port. The listener is stopped straight away,
        // so the returned address has no listener.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>
    /// Reads <paramref name="read"/> until <paramref name="done"/> holds, for up to 30 seconds.
    /// </summary>
    public static async Task<T> Poll<T>(Func<T> read, Func<T, bool> done)
    {
        var value = read();
        // The first read happens before any delay, so a condition that already holds returns at
        // once. Otherwise there are up to 600 waits of 50 ms; only the delays are counted, so the
        // real time can run a little past 30 seconds.
        for (var waited = 0; !done(value) && waited < 30_000; waited += 50)
        {
            await Task.Delay(50);
            value = read();
        }
        return value;
    }
}

public class ConnectivityTests
{
    /// <summary>
    /// Each service is resolved once per test instance. The tests change their state, which later
    /// tests then see.
    /// </summary>
    private readonly IRestWebService _rest = TestApp.Get<IRestWebService>();
    private readonly ISettingService _settings = TestApp.Get<ISettingService>();
    private readonly IConnectivityService _connectivity = TestApp.Get<IConnectivityService>();
    /// <summary>
    /// A store on the server side, used to count re-authentications and to revoke device keys.
    /// </summary>
    private readonly SignInStore _signIn = TestApp.ServerGet<SignInStore>();
    private readonly Uri _healthcheck = new(TestApp.Get<EnvironmentHelper>().HealthcheckUri);

    /// <summary>
    /// Builds an address under the stub server; for example, "test/status/500" becomes
    /// "{ServerAddress}/test/status/500".
    /// </summary>
    private static Uri Server(string path) => new($"{TestApp.ServerAddress}/{path}");

    /// <summary>
    /// The stub endpoint echoes the request's headers back as a JSON dictionary, read through the
    /// source-generated context.
    /// </summary>
    private Task<Dictionary<string, string>> GetHeaders()
        => _rest.GetDataAuthenticatedAsync<Dictionary<string, string>>(ConnectivityTestsContext.Default, Server("test/headers"), null, HttpMethod.Get);

    [Fact]
    public async Task An_authenticated_call_carries_the_programs_headers_and_returns_the_body()
    {
        Assert.True((await TestNetwork.SignIn()).success);
        // These two settings are expected to come back as the MockScenario and X-PlatformRelease
        // headers. They are cleared in the finally block so later requests don't carry them.
        _settings.MockScenario = "HappyPath";
        _settings.SubEnvironment = "R2";
        try
        {
            var headers = await GetHeaders();
            Assert.Equal("Toolbox", headers["SourceID"]);
            Assert.Equal("1.0.0", headers["ApplicationVersion"]);
            Assert.Equal("StandIn", headers["OperatingSystem"]);
            Assert.Equal("1.0", headers["OperatingSystemVersion"]);
            // The correlation id changes with each call, so only its GUID format is checked.
            Assert.True(Guid.TryParse(headers["X-CorrelationID"], out _));
            Assert.Equal("HappyPath", headers["MockScenario"]);
            Assert.Equal("R2", headers["X-PlatformRelease"]);
            Assert.Equal($"Bearer {_settings.AccessToken}", headers["Authorization"]);
            Assert.Equal(_settings.RequestUserToken, headers["RequestUserToken"]);
        }
        finally
        {
            _settings.MockScenario = null;
            _settings.SubEnvironment = null;
        }
    }

    [Fact]
    public async Task An_expired_token_is_renewed_before_the_call()
    {
        Assert.True((await TestNetwork.SignIn()).success);
        var expired = _settings.AccessToken;
        // An expiry one minute in the past makes the service renew the token before it sends the
        // call, which the new token and later expiry confirm.
        _settings.AccessTokenExpiry = DateTime.Now.AddMinutes(-1);

        var headers = await GetHeaders();

        Assert.NotEqual(expired, _settings.AccessToken);
        Assert.True(_settings.AccessTokenExpiry > DateTime.Now);
        Assert.Equal($"Bearer {_settings.AccessToken}", headers["Authorization"]);
    }

    [Fact]
    public async Task A_refused_token_re_authenticates_and_the_call_is_sent_once_more()
    {
        Assert.True((await TestNetwork.SignIn()).success);
        // The expiry is still in the future, so the service only learns the token is bad from the
        // server's refusal. The counter must rise by exactly one, showing one re-authentication
        // and one resend.
        _settings.AccessToken = "stale";
        var reauthentications = _signIn.Reauthentications;

        var headers = await GetHeaders();

        Assert.Equal(reauthentications + 1, _signIn.Reauthentications);
        Assert.NotEqual("stale", _settings.AccessToken);
        Assert.Equal($"Bearer {_settings.AccessToken}", headers["Authorization"]);
        Assert.Equal(_settings.RequestUserToken, headers["RequestUserToken"]);
    }

    [Fact]
    public async Task Server_errors_and_an_offline_device_fail_as_the_code_says()
    {
        // Unauthenticated calls map a 500 to InternalServerException.
        var serverError = await Assert.ThrowsAsync<InternalServerException>(
            () => _rest.GetDataAsync<Dictionary<string, string>>(ConnectivityTestsContext.Default, Server("test/status/500"), [], null));
        Assert.Contains("status 500", serverError.Message);
        // ThrowsAsync requires the exact type, so a 404 must surface as a plain Exception carrying
        // this message, not a subclass.
        var notFound = await Assert.ThrowsAsync<Exception>(
            () => _rest.GetDataAsync<Dictionary<string, string>>(ConnectivityTestsContext.Default, Server("test/status/404"), [], null));
        Assert.Equal("HTTP error NotFound - response: status 404", notFound.Message);
        Assert.True((await TestNetwork.SignIn()).success);
        // The authenticated variant returns null on the same 500 instead of throwing.
        Assert.Null(await _rest.GetDataAuthenticatedAsync<Dictionary<string, string>>(ConnectivityTestsContext.Default, Server("test/status/500"), null));
        Assert.True(await _rest.CanReachUriAsync(_healthcheck));

        await TestNetwork.GoOffline();
        try
        {
            // Offline, even the health check address, which was reachable just above, throws
            // NotConnectedException.
            await Assert.ThrowsAsync<NotConnectedException>(
                () => _rest.GetDataAsync<Dictionary<string, string>>(ConnectivityTestsContext.Default, _healthcheck, [], null, HttpMethod.Get));
            Assert.False(await _rest.CanReachUriAsync(_healthcheck));
        }
        finally
        {
            // Always restored, so later tests start online and authenticated.
            await TestNetwork.GoOnline();
        }
    }

    [Fact]
    public async Task A_concurrency_error_in_the_body_is_sent_again()
    {
        // A unique path per run keeps this call separate from earlier runs. The body "call 2"
        // shows the request was sent a second time after the first answer carried a concurrency
        // error.
        var body = await _rest.GetDataAsync<Dictionary<string, string>>(ConnectivityTestsContext.Default, Server($"test/busy/{Guid.NewGuid():N}"), [], null);

        Assert.Equal("call 2", body["result"]);
    }

    [Fact]
    public async Task A_file_downloads_into_the_stream_and_a_missing_one_does_not()
    {
        using var stream = new MemoryStream();
        // DownloadFile writes into the caller's stream and reports success as a bool.
        Assert.True(await _rest.DownloadFile(Server("files/welcome.txt"), stream));
        Assert.StartsWith("Welcome to Toolbox.", Encoding.UTF8.GetString(stream.ToArray()));

        // A missing file gives false rather than an exception.
        Assert.False(await _rest.DownloadFile(Server("files/missing.txt"), new MemoryStream()));
    }

    [Fact]
    public async Task Sign_in_keeps_the_tokens_and_a_refused_one_comes_back_with_the_servers_error()
    {
        // On success the error part of the tuple is null.
        Assert.Equal((true, null), await TestNetwork.SignIn());
        Assert.False(string.IsNullOrEmpty(_settings.AccessToken));
        Assert.False(string.IsNullOrEmpty(_settings.RequestUserToken));
        // The new token must be valid for more than 50 minutes.
        Assert.True(_settings.AccessTokenExpiry > DateTime.Now.AddMinutes(50));
        var deviceKey = _settings.DeviceKey;
        var accessToken = _settings.AccessToken;

        // Re-authentication issues a new access token but keeps the same device key.
        Assert.Equal((true, null, false), await _rest.Reauthenticate());
        Assert.NotEqual(accessToken, _settings.AccessToken);
        Assert.Equal(deviceKey, _settings.DeviceKey);

        // An empty password is refused. The error text carries the server's invalid_grant code,
        // and the failed sign-in leaves the device key as it was.
        var refused = await TestNetwork.SignIn(password: "");
        Assert.False(refused.success);
        Assert.Contains("invalid_grant", refused.error);
        Assert.Equal(deviceKey, _settings.DeviceKey);
    }

    [Fact]
    public async Task Connectivity_comes_online_finds_internet_and_health_access_and_raises_its_events()
    {
        Assert.True((await TestNetwork.SignIn()).success);
        // Starting offline makes every flag change on the way back, so each of the four events has
        // a reason to fire.
        await TestNetwork.GoOffline();
        var raised = new ConcurrentQueue<string>();
        // A concurrent queue lets the handlers enqueue from whichever thread raises the events.
        EventHandler online = (_, _) => raised.Enqueue("Online"), internet = (_, _) => raised.Enqueue("Internet"),
                     health = (_, _) => raised.Enqueue("Health"), authenticate = (_, _) => raised.Enqueue("Authenticate");
        _connectivity.OnlineChanged += online;
        _connectivity.InternetChanged += internet;
        _connectivity.HeathAccessChanged += health;
        _connectivity.AuthenticateChanged += authenticate;
        try
        {
            await TestNetwork.GoOnline();

            var state = TestApp.Get<IConnectivityState>();
            Assert.True(state.IsOnline && state.HasInternet && state.HasHealthAccess && state.HasAuthentication);
            // Events may fire more than once and in any order, so only the distinct names are
            // compared, sorted alphabetically.
            Assert.Equal(new[] { "Authenticate", "Health", "Internet", "Online" }, raised.Distinct().Order());
            Assert.True(await _connectivity.PerformHealthCheckNow());

            // On demand, a health check that is not answered takes the health access away.
            _settings.SetSetting("EnvironmentHost", TestNetwork.ClosedAddress(), false);
            try
            {
                Assert.False(await _connectivity.PerformHealthCheckNow());
                Assert.False(_connectivity.HasHealthAccess);
            }
            finally
            {
                // Restored before the next check, which must find health access again.
                _settings.SetSetting("EnvironmentHost", TestApp.ServerAddress, false);
            }
            Assert.True(await _connectivity.PerformHealthCheckNow() && _connectivity.HasHealthAccess);
        }
        finally
        {
            // Unsubscribed so the handlers and the queue don't outlive this test.
            _connectivity.OnlineChanged -= online;
            _connectivity.InternetChanged -= internet;
            _connectivity.HeathAccessChanged -= health;
            _connectivity.AuthenticateChanged -= authenticate;
        }
    }

    [Fact]
    public async Task Lost_internet_is_checked_again_until_it_comes_back()
    {
        Assert.True((await TestNetwork.SignIn()).success);
        await TestNetwork.GoOffline();
        var healthChanges = 0;
        // Interlocked because the event can be raised off the test's thread while Poll reads the
        // count.
        EventHandler health = (_, _) => Interlocked.Increment(ref healthChanges);
        _connectivity.HeathAccessChanged += health;
        try
        {
            // Online, but the internet check's host does not answer: the server's health check
            // answers, and is then set lost for want of internet.
            PhonePlatform.Connectivity.NetworkAccess = NetworkAccess.Internet;
            // Exactly two health changes are expected: gained when the health check answers, then
            // lost because there is no internet.
            Assert.Equal(2, await TestNetwork.Poll(() => healthChanges, n => n == 2));
            Assert.False(_connectivity.HasInternet);

            // The network itself does not change here. HasInternet turning true after the host is
            // fixed shows the internet check keeps being repeated.
            _settings.SetSetting("InternetCheckHost", TestApp.ServerAddress, false);
            Assert.True(await TestNetwork.Poll(() => _connectivity.HasInternet, found => found));
        }
        finally
        {
            _connectivity.HeathAccessChanged -= health;
            // Going offline then online again leaves the device fully authenticated for the next
            // test.
            await TestNetwork.GoOffline();
            await TestNetwork.GoOnline();
        }
    }

    [Fact]
    public async Task A_revoked_device_key_leaves_the_device_without_authentication()
    {
        Assert.True((await TestNetwork.SignIn()).success);
        // A working device key makes on-demand re-authentication report CanAuthenticate.
        Assert.True((await _connectivity.PerformReAuthenticateNow()).CanAuthenticate);
        Assert.True(_connectivity.HasAuthentication);

        // The server revokes the device's key, so every re-authentication after this is refused.
        _signIn.Revoke(_settings.DeviceKey);
        try
        {
            var result = await _connectivity.PerformReAuthenticateNow();
            Assert.False(result.TokenValid);
            Assert.Contains("invalid_device_key", result.ErrorMessage);
            Assert.False(_connectivity.HasAuthentication);

            // An expired token now cannot be renewed, so the call throws
            // ServiceUnauthorisedException.
            _settings.AccessTokenExpiry = DateTime.Now.AddMinutes(-1);
            await Assert.ThrowsAsync<ServiceUnauthorisedException>(GetHeaders);
            // A stale token with a future expiry is refused by the server. The re-authentication
            // that follows fails, and the call returns null rather than throwing.
            _settings.AccessToken = "stale";
            _settings.AccessTokenExpiry = DateTime.Now.AddMinutes(10);
            Assert.Null(await GetHeaders());
        }
        finally
        {
            // A fresh sign-in, followed by a re-authentication check, gives later tests an
            // authenticated device again.
            Assert.True((await TestNetwork.SignIn()).success);
            await _connectivity.PerformReAuthenticateNow();
        }
    }
}
