namespace Toolbox.Mobile.Ui.Services.Interfaces
{
    /// <summary>
    /// Tracks how long the app has been idle and tells when the session has expired.
    /// </summary>
    public interface IInactivitySessionService
    {
        EventHandler OnSessionExpired { get; set; }
        bool IsSessionActive { get; }
        Task StartTrackSessionAsync(int? appInactivityTimeoutInSeconds = null, int? assessmentExpiredTimeInDays = null);
        void EndTrackSession();
        void ExtendSession();
    }
}
