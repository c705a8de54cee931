using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Stubs.Server;
using toolbox.mobile.services.analytics.google;
using Toolbox.Mobile.Business.Managers;
using Toolbox.Mobile.Services;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Services.Models.EnumTypes;
using Toolbox.Mobile.Services.Models.PubSub;
using Toolbox.Mobile.Ui.Analytics.Models;

namespace Program.Tests;

public class AnalyticsTests : IDisposable
{
    /// <summary>
    /// The constructor resets what these hold before each test, because the assertions count
    /// batches and queued events from zero.
    /// </summary>
    private readonly GAnalyticsManager _manager = TestApp.Get<GAnalyticsManager>();
    private readonly ISettingService _settings = TestApp.Get<ISettingService>();
    private readonly IConnectivityState _state = TestApp.Get<IConnectivityState>();
    private readonly AnalyticsStore _store = TestApp.ServerGet<AnalyticsStore>();

    public AnalyticsTests()
    {
        // The store's own secret and measurement id make posts accepted. The refused-post test
        // swaps in a wrong secret to make a post fail.
        _settings.GoogleAnalyticsAPISecret = _store.ApiSecret;
        _settings.GoogleAnalyticsMeasurementId = _store.MeasurementId;
        // With a limit of 2, every second queued event fills the queue. That is the point at which
        // the tests expect a post or, offline, a stored file.
        _settings.GoogleAnalyticsEventLimit = 2;
        _settings.UserLogin = "assessor";
        _settings.LoginId = "1-ABC";
        // Off, so filling the queue does not also send stored files. Only the refused-post test
        // turns it on.
        _settings.SendGoogleAnalyticsBatchedOnEventSend = false;
        _state.IsOnline = true;
        // ClearQueue empties both the cached queue and the stored files, as the clearing test
        // asserts.
        _manager.ClearQueue();
        _store.Batches.Clear();
    }

    public void Dispose()
    {
        // Restores the signed-out state and connectivity so the next test depends only on the
        // constructor's settings.
        _settings.UserLogin = null;
        _state.IsOnline = true;
        _manager.ClearQueue();
    }

    /// <summary>
    /// Fixed session, engagement time and timestamp make events differ only by name, so batches are
    /// compared by count and name alone.
    /// </summary>
    private static GoogleAnalyticsEvent NewEvent(string name = "test_event") => new()
    {
        Name = name,
        Params = new GoogleAnalyticsParams { SessionId = "1", EngagementTimeMsec = 1, DebugMode = true },
        TimestampMicros = 1
    };

    /// <summary>
    /// Each batch is a JSON object whose "events" array holds the posted events. This flattens it
    /// for counting and for reading params.
    /// </summary>
    private static IEnumerable<JsonElement> Events(JsonElement batch) => batch.GetProperty("events").EnumerateArray();

    [Fact]
    public async Task A_full_queue_is_posted_once_a_signed_in_user_gives_a_client_id()
    {
        // With no login and no login id, the two events fill the queue, yet nothing is posted and
        // both stay cached.
        _settings.UserLogin = _settings.LoginId = null;
        await _manager.AddEvent(NewEvent());
        await _manager.AddEvent(NewEvent());
        Assert.Empty(_store.Batches);
        Assert.True(_manager.HasCachedEvents);

        // The sign-in's own timed calls wait in the queue until the user's profile is in.
        _settings.GoogleAnalyticsEventLimit = 100;
        // The event limit is raised to 100 first so that sign-in's own events only queue and do
        // not force a post of their own.
        Assert.True((await TestNetwork.SignIn()).success);
        await TestApp.Get<AuthenticationManager>().RefreshUserProfileAndValidateRoles();
        // With the limit back at 2, this AddEvent posts exactly one batch of two events.
        _settings.GoogleAnalyticsEventLimit = 2;
        await _manager.AddEvent(NewEvent());

        var batch = Assert.Single(_store.Batches);
        // The client id hashes the device id and the login the same way on every launch.
        static long Hash(string s) => Math.Abs((long)BitConverter.ToInt32(SHA256.HashData(Encoding.UTF8.GetBytes(s))));
        // The expected id is Hash(device id), a dot, then Hash(login). Each hash takes the first
        // four bytes of the SHA-256 digest as an Int32 and widens it to long before Math.Abs, so
        // int.MinValue cannot overflow.
        Assert.Equal($"{Hash(TestApp.Get<IHardwareService>().DeviceId)}.{Hash(_settings.UserLogin)}", batch.GetProperty("client_id").GetString());
        Assert.Equal("assessor", batch.GetProperty("user_id").GetString());
        Assert.Equal(2, Events(batch).Count());
        Assert.All(Events(batch), e =>
        {
            var p = e.GetProperty("params");
            Assert.Equal("StandIn", p.GetProperty("ac_os").GetString());
            Assert.Equal("1.0", p.GetProperty("ac_os_version").GetString());
            Assert.Equal("Toolbox StandIn", p.GetProperty("ac_device").GetString());
            Assert.StartsWith("Toolbox Phone - Stand-in phone", p.GetProperty("ac_device_model").GetString());
            Assert.Equal("1", p.GetProperty("ac_build").GetString());
            Assert.Equal("1.0.0", p.GetProperty("ac_app_version").GetString());
        });
        // Only a limit's worth was posted; the rest of the queue, including sign-in's events, is
        // still cached.
        Assert.True(_manager.HasCachedEvents);
    }

    [Fact]
    public async Task Offline_the_queue_is_stored_in_files_that_are_sent_later()
    {
        // Offline, each full queue of two goes to a file instead of the endpoint. Five events
        // therefore make two files and leave one event cached.
        _state.IsOnline = false;
        for (var i = 0; i < 5; i++)
        {
            await _manager.AddEvent(NewEvent());
        }
        Assert.Empty(_store.Batches);
        Assert.True(_manager.HasStoredEvents);
        Assert.True(_manager.HasCachedEvents);

        _state.IsOnline = true;
        // Each stored file is posted as its own batch, giving two batches of two.
        await _manager.SendStoredEvents();
        Assert.False(_manager.HasStoredEvents);
        Assert.Equal(new[] { 2, 2 }, _store.Batches.Select(b => Events(b).Count()));

        // The fifth event, still cached, goes out alone when the queue is flushed.
        await _manager.SendBatchedEvents();
        Assert.False(_manager.HasCachedEvents);
        Assert.Single(Events(_store.Batches.Last()));
    }

    [Fact]
    public async Task A_refused_post_keeps_its_file_and_stored_files_go_out_first_when_asked()
    {
        // With a wrong secret the full queue's post is refused and it ends up in a file.
        // SendStoredEvents is refused too and keeps that file.
        _settings.GoogleAnalyticsAPISecret = "wrong";
        await _manager.AddEvent(NewEvent("stored"));
        await _manager.AddEvent(NewEvent("stored"));
        await _manager.SendStoredEvents();
        Assert.Empty(_store.Batches);
        Assert.True(_manager.HasStoredEvents);
        Assert.False(_manager.HasCachedEvents);

        _settings.GoogleAnalyticsAPISecret = _store.ApiSecret;
        // With this on, filling the queue first sends the stored file, so the stored batch reaches
        // the store before the new one.
        _settings.SendGoogleAnalyticsBatchedOnEventSend = true;
        await _manager.AddEvent(NewEvent("new"));
        await _manager.AddEvent(NewEvent("new"));
        Assert.Equal(new[] { "stored", "new" }, _store.Batches.Select(b => Events(b).First().GetProperty("name").GetString()));
        Assert.False(_manager.HasStoredEvents);
    }

    [Fact]
    public async Task An_unreadable_file_is_deleted_and_clearing_empties_files_and_queue()
    {
        // SendStoredEvents deletes a file whose content is not in the stored-event format rather
        // than keeping it.
        TestApp.Get<IStorageService>().Save("events/broken.json", "not encrypted json");
        await _manager.SendStoredEvents();
        Assert.False(_manager.HasStoredEvents);

        // Three events offline make one stored file and one cached event. ClearQueue then removes
        // both.
        _state.IsOnline = false;
        await _manager.AddEvent(NewEvent());
        await _manager.AddEvent(NewEvent());
        await _manager.AddEvent(NewEvent());
        Assert.True(_manager.HasStoredEvents && _manager.HasCachedEvents);
        _manager.ClearQueue();
        Assert.False(_manager.HasStoredEvents || _manager.HasCachedEvents);
    }

    [Fact]
    public async Task Timed_api_calls_actions_and_navigations_reach_the_endpoint_as_events()
    {
        // ToDictionary below requires each event name to appear just once among the posted events.
        _settings.GoogleAnalyticsEventLimit = 3;
        var healthcheck = TestApp.Get<EnvironmentHelper>().HealthcheckUri;
        // The timed REST call to the health-check URI is what queues the api_timing event with
        // that endpoint and status 200.
        Assert.True(await TestApp.Get<IRestWebService>().CanReachUriAsync(new Uri(healthcheck)));
        TestApp.Get<IAnalyticsService>().LogEvent(AnalyticsTypeServiceModel.Event, "Next section", "AssessmentVM");
        // A NavigationAnalytics pub-sub event is expected to reach the endpoint as a screen_view
        // named after its Source.
        TestApp.Get<IPubSubService>().Raise("NavigationAnalytics",
            new PubSubEventArgs("NavigationAnalytics", new AnalyticsEventModel { TypeOfAnalytics = AnalyticsTypeServiceModel.Event, Source = "ClientPage" }));

        // Posting finishes after these calls return, so the store is polled until three events
        // have arrived.
        var events = await TestNetwork.Poll(() => _store.Batches.SelectMany(Events).ToList(), e => e.Count >= 3);
        var byName = events.ToDictionary(e => e.GetProperty("name").GetString(), e => e.GetProperty("params"));
        Assert.Equal(healthcheck, byName["api_timing"].GetProperty("ac_endpoint").GetString());
        Assert.Equal("200", byName["api_timing"].GetProperty("ac_status_code").GetString());
        Assert.Equal("Next section", byName["user_action"].GetProperty("ac_action_name").GetString());
        Assert.Equal("ClientPage", byName["screen_view"].GetProperty("screen_name").GetString());
    }
}
