using Toolbox.Mobile.Core.Log;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Ui.Services.Interfaces;

namespace Toolbox.Mobile.Ui.Services.Implementations
{
    /// <summary>
    /// Service to handle managing the inactivity session
    /// </summary>
    /// <remarks>
    /// https://medium.com/adessoturkey/right-approach-for-session-time-outs-with-net-backend-f198e93f8f49
    /// </remarks>
    public sealed class InactivitySessionService : IInactivitySessionService
    {
        /// <summary>
        /// Access to the setting service
        /// </summary>
        private readonly ISettingService _settingService;

        /// <summary>
        /// Constructor to generate the inactivity session service.
        /// </summary>
        /// <param name="settingService">ISettingService - The setting service to retrieve the inactivity session time</param>
        public InactivitySessionService(ISettingService settingService)
        {
            _settingService = settingService;
            // Must follow the assignment above, as it reads the timeout from settings. When unset
            // this gives 900 seconds.
            SetSessionDuration();

            // Default to expiring.
            sessionExpirationTime = DateTime.FromFileTimeUtc(0);
        }

        /// <summary>
        /// The number of days before assessments are treated as expired
        /// </summary>
        public int AssessmentExpiredDays
        {
            get
            {
                // Stored as a number of days; 30 when unset.
                return _settingService.GetSetting<int>("AssessmentExpiredDays", false, ((30).ToString())) ;
            }
            set
            {
                _settingService.SetSetting("AssessmentExpiredDays", value, false);
            }
        }

        /// <summary>
        /// The time in seconds of inactivity within the app before returning to the landing page
        /// </summary>
        public int AppInactivityTimeout
        {
            get
            {
                // The default is 15 * 60 = 900 seconds, or 15 minutes. The stored key name differs
                // from the property name and must stay as it is to read earlier values.
                return _settingService.GetSetting<int>("AppActivityTimeout", false, ((15 * 60).ToString()));
            }
            set
            {
                _settingService.SetSetting("AppActivityTimeout", value, false);
                // Only the duration changes. A running session keeps its current expiration until
                // the next ExtendSession.
                SetSessionDuration();
            }
        }

        /// <summary>
        /// Initialise the SessionDuration property from the AppInactivityTimeout property.
        /// </summary>
        private void SetSessionDuration()
        {
            SessionDuration = TimeSpan.FromSeconds(AppInactivityTimeout);

            Loggers.Logger.Info(() => $"InactivitySessionService SessionDuration set to {SessionDuration.TotalSeconds} seconds");
        }

        /// <summary>
        /// The session duration time from the AppInactivityTimeout seconds
        /// </summary>
        public TimeSpan SessionDuration
        {
            get;private set;
        }

        /// <summary>
        /// Event handler for when the session has expired due to inactivity.
        /// </summary>
        public EventHandler OnSessionExpired { get; set; }

        /// <summary>
        /// Timer property for tracking when the session should expire as local time.
        /// </summary>
        public DateTime sessionExpirationTime { get; set; }

        /// <summary>
        /// Is this session active
        /// </summary>
        public bool IsSessionActive { get; private set; }

        /// <summary>
        /// Start the inactivity session tracking. This will set the expiration time and start the session timer.
        /// </summary>
        /// <returns>Task</returns>
        public async Task StartTrackSessionAsync(int? appInactivityTimeoutInSeconds = null, int? assessmentExpiredTimeInDays = null)
        {
            // Must be set before ExtendSession, which does nothing while the session is inactive.
            IsSessionActive = true;

            if(appInactivityTimeoutInSeconds != null)
            {
                AppInactivityTimeout = appInactivityTimeoutInSeconds.Value;
                SetSessionDuration();
            }

            if (assessmentExpiredTimeInDays != null)
            {
                AssessmentExpiredDays = assessmentExpiredTimeInDays.Value;
            }

            // Runs after any new timeout above is applied, so the first expiration uses it.
            ExtendSession();

            // The task completes only when the session expires or is ended.
            await StartSessionTimerAsync();
        }

        /// <summary>
        /// End the inactivity session tracking.
        /// </summary>
        public void EndTrackSession()
        {
            IsSessionActive = false;
            // File time zero is earlier than any current time, so a running timer loop exits on
            // its next check without raising the event.
            sessionExpirationTime = DateTime.FromFileTimeUtc(0);
        }

        /// <summary>
        /// Extend the session by resetting the session expiration time to the current time plus the session duration.
        /// </summary>
        public void ExtendSession()
        {
            if (!IsSessionActive)
            {
                return;
            }

            // Local time, matching the DateTime.Now checks in the timer; both must use the same
            // clock.
            sessionExpirationTime = DateTime.Now.Add(SessionDuration);
        }

        /// <summary>
        /// Session timer function that checks if the current time has reached the session expiration time.
        /// <remarks>
        /// Can update the <see cref="sessionExpirationTime"/> via <see cref="ExtendSession"/> to keep the timer running.
        /// </remarks>
        /// </summary>
        /// <returns>Task</returns>
        public async Task StartSessionTimerAsync()
        {
            if(!IsSessionActive)
            {
                return;
            }

            // Log - Can be a lot of logging
            Loggers.Logger.Debug(() => $"Inactivity - Started Timer");

            // Polls once a second, so expiry is detected up to about a second late. Each
            // ExtendSession call keeps the loop going.
            while (DateTime.Now < sessionExpirationTime)
            {
                await Task.Delay(1000);
            }

            // False here means EndTrackSession ended the session, which must not raise the expiry
            // event.
            if (IsSessionActive)
            {
                Loggers.Logger.Debug(() => $"Inactivity - Expired at " + DateTime.Now.ToLongTimeString());
                // Cleared before raising, so ExtendSession does nothing until tracking is
                // restarted.
                IsSessionActive = false;

                if (OnSessionExpired != null)
                {
                    // The sender is this service and the event args are null.
                    OnSessionExpired(this, null);
                }
            }
        }
    }
}
