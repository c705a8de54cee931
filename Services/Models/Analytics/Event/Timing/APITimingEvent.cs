/*
 * Times one call to an endpoint with a Stopwatch. The caller runs Start, may record the HTTP
 * status with Update, and then runs Stop. Stop halts timing and passes this object to the callback
 * given at construction.
 */
using System.Diagnostics;
using System.Net;

namespace Toolbox.Mobile.Services.Models.Analytics.Event.Timing
{
    /// <summary>
    /// Times one call to an endpoint; <see cref="Stop"/> hands the timing on to be logged.
    /// </summary>
    public class APITimingEvent
    {
        private readonly Stopwatch _stopwatch = new();
        private readonly Action<APITimingEvent> _onStop;

        public APITimingEvent(string endpoint, Action<APITimingEvent> onStop)
        {
            Endpoint = endpoint;
            _onStop = onStop;
        }

        public string Endpoint { get; }

        /// <summary>
        /// Null until Update is called.
        /// </summary>
        public HttpStatusCode? StatusCode { get; private set; }

        public TimeSpan Elapsed => _stopwatch.Elapsed;

        public void Start() => _stopwatch.Start();

        public void Update(HttpStatusCode statusCode) => StatusCode = statusCode;

        /// <summary>
        /// Stop without Start leaves Elapsed at zero, and each call to Stop runs the callback
        /// again.
        /// </summary>
        public void Stop()
        {
            _stopwatch.Stop();
            _onStop(this);
        }
    }
}
