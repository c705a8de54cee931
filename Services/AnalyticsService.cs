/*
 * Every event gets the session id fixed when the service is created, an engagement time of 1 ms
 * and a microsecond timestamp, and is handed to GAnalyticsManager without waiting. A Timing
 * request returns an APITimingEvent whose callback queues an "api_timing" event once the timing is
 * reported. Other calls queue an event at once: "screen_view" when no name is given, "user_action"
 * otherwise. The constructor's subscription sends navigation messages through LogEvent with no
 * name.
 */
using System.Globalization;
using toolbox.mobile.services.analytics.google;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Services.Models.Analytics.Event.Timing;
using Toolbox.Mobile.Services.Models.EnumTypes;
using Toolbox.Mobile.Ui.Analytics.Models;

namespace Toolbox.Mobile.Services
{
    /// <summary>
    /// Builds a Google Analytics event from each thing logged, and from each navigation raised as
    /// "NavigationAnalytics" on the pub/sub service, and queues it on the analytics manager.
    /// </summary>
    public class AnalyticsService : IAnalyticsService
    {
        private readonly GAnalyticsManager _analyticsManager;

        /// <summary>
        /// One session a run of the program.
        /// </summary>
        private readonly string _sessionId = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);

        public AnalyticsService(GAnalyticsManager analyticsManager, IPubSubService pubSubService)
        {
            _analyticsManager = analyticsManager;
            pubSubService.Subscribe(this, "NavigationAnalytics", (_, e) =>
            {
                if (e.Data is AnalyticsEventModel model)
                {
                    // With a null name this queues a screen view for the source; if the model's
                    // type is Timing, the timing event returned is discarded here.
                    LogEvent(model.TypeOfAnalytics, null, model.Source);
                }
            });
        }

        public object LogEvent(AnalyticsTypeServiceModel analyticsType, string name, string source)
        {
            if (analyticsType == AnalyticsTypeServiceModel.Timing)
            {
                return new APITimingEvent(source, timing => Queue("api_timing", p =>
                {
                    p.Endpoint = timing.Endpoint;
                    // Elapsed time is cut to whole milliseconds, so 1234.9 ms is sent as "1234".
                    p.Elapsed = ((long)timing.Elapsed.TotalMilliseconds).ToString(CultureInfo.InvariantCulture);
                    // The status code is sent as its number, e.g. 404, and left null when the
                    // timing has none.
                    p.StatusCode = timing.StatusCode is { } code ? ((int)code).ToString(CultureInfo.InvariantCulture) : null;
                }));
            }

            return name == null
                ? Queue("screen_view", p => p.ScreenName = p.ScreenClass = source)
                : Queue("user_action", p =>
                {
                    p.ActionName = name;
                    p.ActionSource = source;
                });
        }

        private GoogleAnalyticsEvent Queue(string eventName, Action<GoogleAnalyticsParams> fill)
        {
            // The timestamp is milliseconds since the Unix epoch times 1000, so the microsecond
            // value always ends in 000.
            var googleAnalyticsEvent = new GoogleAnalyticsEvent
            {
                Name = eventName,
                Params = new GoogleAnalyticsParams { SessionId = _sessionId, EngagementTimeMsec = 1, DebugMode = false },
                TimestampMicros = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000
            };
            fill(googleAnalyticsEvent.Params);

            // Queued at once; a send that a full queue starts is not awaited.
            _ = _analyticsManager.AddEvent(googleAnalyticsEvent);
            return googleAnalyticsEvent;
        }
    }
}
