/*
 * Declares typed settings stored by name. A flag on each generic call chooses secure storage.
 * Named properties cover tokens, the device key, sign-in, analytics and assessment expiry.
 */
namespace Toolbox.Mobile.Services.Interfaces
{
    /// <summary>
    /// The program's settings, kept on the device.
    /// </summary>
    public interface ISettingService
    {
        /// <summary>
        /// defaultValue is text, used only when nothing is stored, and it is converted to T like a
        /// stored value.
        /// </summary>
        T GetSetting<T>(string name, bool secure, string defaultValue);
        void SetSetting<T>(string name, T value, bool secure);

        string AccessToken { get; set; }
        DateTime AccessTokenExpiry { get; set; }
        string RequestUserToken { get; set; }
        string DeviceKey { get; set; }
        string MockScenario { get; set; }
        string SubEnvironment { get; set; }
        string AppName { get; set; }
        /// <summary>
        /// Read-only here, so callers cannot replace the instance id.
        /// </summary>
        string UniqueAppInstanceId { get; }
        string UserLogin { get; set; }
        string LoginId { get; set; }
        bool UseFingerprint { get; set; }
        DateTime LastDateUsed { get; set; }
        int GoogleAnalyticsEventLimit { get; set; }
        string GoogleAnalyticsAPISecret { get; set; }
        string GoogleAnalyticsMeasurementId { get; set; }
        bool SendGoogleAnalyticsBatchedOnEventSend { get; set; }
        int AssessmentExpiredDays { get; set; }
    }
}
