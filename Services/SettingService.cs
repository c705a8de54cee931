/*
 * Implements ISettingService on MAUI Preferences and SecureStorage. Every value is stored as
 * invariant-culture text so it reads back the same under any device culture. GetSetting turns
 * stored or default text into T, and SetSetting turns T into text, with DateTime using the
 * round-trip "O" format both ways. Each property is a wrapper keyed by its own name. AccessToken,
 * RequestUserToken and DeviceKey go to secure storage and the rest go to Preferences.
 */
using System.Globalization;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Services
{
    /// <summary>
    /// Keeps the settings in MAUI Preferences, or in SecureStorage for a secure one. Values are
    /// stored as invariant text and converted to the type asked for.
    /// </summary>
    public class SettingService : ISettingService
    {
        public T GetSetting<T>(string name, bool secure, string defaultValue)
        {
            // The SecureStorage read is blocked on, so this runs synchronously on the caller's
            // thread. A missing key gives null from either store.
            var value = secure ? SecureStorage.Default.GetAsync(name).GetAwaiter().GetResult() : Preferences.Default.Get<string>(name, null);
            value ??= defaultValue;
            // With nothing stored and a null default, T's default comes back: null for string,
            // false for bool, 0 for int and DateTime.MinValue for DateTime.
            if (value is null)
            {
                return default;
            }
            // Unwraps Nullable so int? converts as int; Convert.ChangeType would throw on the
            // nullable type itself.
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            // RoundtripKind keeps the Kind that "O" wrote, so a value written with a trailing Z
            // reads back as UTC. Other types go through Convert.ChangeType, so "10" becomes 10 for
            // int and "False" becomes false for bool. Text that does not fit T throws.
            return type == typeof(DateTime)
                ? (T)(object)DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                : (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public void SetSetting<T>(string name, T value, bool secure)
        {
            // DateTime is tested before IFormattable because DateTime is also IFormattable and
            // needs "O". Numbers use invariant culture, so 1.5 is stored as "1.5" and never "1,5".
            // bool is not IFormattable, so it falls to ToString and is stored as "True" or
            // "False", which Convert.ChangeType reads back.
            var text = value switch
            {
                null => null,
                DateTime date => date.ToString("O", CultureInfo.InvariantCulture),
                IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString()
            };
            if (secure)
            {
                // A null secure value removes the key, so a later read falls back to the default.
                if (text is null)
                {
                    SecureStorage.Default.Remove(name);
                }
                else
                {
                    SecureStorage.Default.SetAsync(name, text).GetAwaiter().GetResult();
                }
            }
            else
            {
                Preferences.Default.Set(name, text);
            }
        }

        /// <summary>
        /// Nothing is cached, so each read of a property goes to storage again.
        /// </summary>
        public string AccessToken { get => GetSetting<string>(nameof(AccessToken), true, null); set => SetSetting(nameof(AccessToken), value, true); }
        /// <summary>
        /// The default is DateTime.MinValue in "O" form, so an expiry that was never set reads as
        /// earlier than any real time.
        /// </summary>
        public DateTime AccessTokenExpiry { get => GetSetting<DateTime>(nameof(AccessTokenExpiry), false, DateTime.MinValue.ToString("O")); set => SetSetting(nameof(AccessTokenExpiry), value, false); }
        public string RequestUserToken { get => GetSetting<string>(nameof(RequestUserToken), true, null); set => SetSetting(nameof(RequestUserToken), value, true); }
        public string DeviceKey { get => GetSetting<string>(nameof(DeviceKey), true, null); set => SetSetting(nameof(DeviceKey), value, true); }
        public string MockScenario { get => GetSetting<string>(nameof(MockScenario), false, null); set => SetSetting(nameof(MockScenario), value, false); }
        public string SubEnvironment { get => GetSetting<string>(nameof(SubEnvironment), false, null); set => SetSetting(nameof(SubEnvironment), value, false); }
        public string AppName { get => GetSetting<string>(nameof(AppName), false, "Toolbox"); set => SetSetting(nameof(AppName), value, false); }
        public string UserLogin { get => GetSetting<string>(nameof(UserLogin), false, null); set => SetSetting(nameof(UserLogin), value, false); }
        public string LoginId { get => GetSetting<string>(nameof(LoginId), false, null); set => SetSetting(nameof(LoginId), value, false); }
        /// <summary>
        /// Bool defaults are the text "False", the same text SetSetting writes for false.
        /// </summary>
        public bool UseFingerprint { get => GetSetting<bool>(nameof(UseFingerprint), false, "False"); set => SetSetting(nameof(UseFingerprint), value, false); }
        public DateTime LastDateUsed { get => GetSetting<DateTime>(nameof(LastDateUsed), false, DateTime.MinValue.ToString("O")); set => SetSetting(nameof(LastDateUsed), value, false); }
        /// <summary>
        /// The int defaults "10" here and "30" for AssessmentExpiredDays are text, parsed on each
        /// read.
        /// </summary>
        public int GoogleAnalyticsEventLimit { get => GetSetting<int>(nameof(GoogleAnalyticsEventLimit), false, "10"); set => SetSetting(nameof(GoogleAnalyticsEventLimit), value, false); }
        public string GoogleAnalyticsAPISecret { get => GetSetting<string>(nameof(GoogleAnalyticsAPISecret), false, null); set => SetSetting(nameof(GoogleAnalyticsAPISecret), value, false); }
        public string GoogleAnalyticsMeasurementId { get => GetSetting<string>(nameof(GoogleAnalyticsMeasurementId), false, null); set => SetSetting(nameof(GoogleAnalyticsMeasurementId), value, false); }
        public bool SendGoogleAnalyticsBatchedOnEventSend { get => GetSetting<bool>(nameof(SendGoogleAnalyticsBatchedOnEventSend), false, "False"); set => SetSetting(nameof(SendGoogleAnalyticsBatchedOnEventSend), value, false); }
        public int AssessmentExpiredDays { get => GetSetting<int>(nameof(AssessmentExpiredDays), false, "30"); set => SetSetting(nameof(AssessmentExpiredDays), value, false); }

        /// <summary>
        /// Made once, on first use, and kept.
        /// </summary>
        public string UniqueAppInstanceId
        {
            get
            {
                // The id is kept in Preferences, and a stored empty string also causes a new one
                // to be made.
                var id = GetSetting<string>(nameof(UniqueAppInstanceId), false, null);
                if (string.IsNullOrEmpty(id))
                {
                    // Format "N" gives 32 hex digits with no hyphens.
                    id = Guid.NewGuid().ToString("N");
                    SetSetting(nameof(UniqueAppInstanceId), id, false);
                }
                return id;
            }
        }
    }
}
