using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Plugin.Fingerprint.Abstractions;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Ui.Services.Implementations
{
    /// <summary>
    /// Service to handle obtaining all the Hardware information for a device.
    /// </summary>
    public class HardwareService : IHardwareService
    {
        /// <summary>
        /// Requires access to the setting service
        /// </summary>
        private readonly ISettingService _settingService;

        /// <summary>
        /// Requires access to the fingerprint service
        /// </summary>
        private readonly IFingerprint _fingerprint;

        /// <summary>
        /// Constructor to generate the HardwareService
        /// </summary>
        /// <param name="settingService">ISettingService - Requires access to the setting service</param>
        /// <param name="fingerprint">IFingerprint - Service for biometric technologies</param>
        public HardwareService( ISettingService settingService , IFingerprint fingerprint)
        {
            _settingService = settingService;
            _fingerprint = fingerprint;

            // The constructor blocks until the flags are known. An exception from the plugin is
            // logged, and the flags stay false.
            try
            {
                Initialise().GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Loggers.Logger.Exception(e);
            }
        }

        /// <summary>
        /// A unique identifier of the device.
        /// </summary>
        public string DeviceId => $"{DeviceInfo.Model}-{DeviceInfo.VersionString}-{Manufacturer}-{_settingService.UniqueAppInstanceId}".ToUpperInvariant();

        /// <summary>
        /// The app version.
        /// </summary>
        public string AppVersion => VersionTracking.Default.CurrentVersion ?? "";

        /// <summary>
        /// The last captured build number of the app. This is equivalent to <c>iOS Bundle Version</c> and <c>Android Version Code</c>, but equates to 0 if the build or version numbers have changed, but VersionTracking.Default.Update() has not been called.
        /// </summary>
        public string BuildNumber => VersionTracking.Default.CurrentBuild ?? "";

        /// <summary>
        /// The device model of this device.
        /// </summary>
        public string DeviceModel => $"{Manufacturer} {DeviceInfo.Model}";

        /// <summary>
        /// The device description. For example "Android DefaultPhone"
        /// </summary>
        public string DeviceDescription => $"{Manufacturer} {DeviceInfo.Idiom} - {DeviceInfo.Name} ({DeviceInfo.Model})";

        /// <summary>
        /// Gets the device idiom.
        /// </summary>
        public string DeviceIdiom => $"{DeviceInfo.Idiom}";

        /// <summary>
        /// Gets the device platform.
        /// </summary>
        public string Platform => $"{DeviceInfo.Platform}";

        /// <summary>
        /// Gets the device operating system.
        /// </summary>
        public string OperatingSystem => $"{DeviceInfo.Platform} - {DeviceInfo.VersionString}";

        /// <summary>
        /// Gets the device operating system version.
        /// </summary>
        public string OperatingSystemVersion => $"{DeviceInfo.VersionString}";

        /// <summary>
        /// Device specific data which is passed to the api to help identify the application and device type
        /// </summary>
        public string UserAgent => $"{_settingService.AppName}/{AppVersion} ({DeviceInfo.Platform} {DeviceInfo.VersionString}; {DeviceInfo.Platform}; {(Environment.Is64BitProcess ? "x64" : "x32")};)";

        /// <summary>
        /// The manufacturer of the current device.
        /// </summary>
        public string Manufacturer => DeviceInfo.Manufacturer ?? "";

        /// <summary>
        /// Whether this device has the hardware capability to use FingerPrint service.
        /// </summary>
        public bool HasFingerprintHardware { get; private set; } = false;

        /// <summary>
        /// Whether this device has the hardware capability to use FaceId service.
        /// </summary>
        public bool HasFaceIdHardware { get; private set; } = false;

        /// <summary>
        /// Whether this device has the hardware capability to use TouchId service.
        /// </summary>
        public bool HasTouchIdHardware { get; private set; } = false;

        /// <summary>
        /// Whether the device has the capabilities of using fingerprints.
        /// </summary>
        public bool CanUseFingerprint => HasFingerprintHardware && UseFingerprint;

        /// <summary>
        /// Whether the device has the capabilities of using faces.
        /// </summary>
        public bool CanUseFaceId => HasFaceIdHardware && UseFingerprint;

        /// <summary>
        /// Whether the device has the capabilities of using touch.
        /// </summary>
        public bool CanUseTouchId => HasTouchIdHardware && UseFingerprint;

        /// <summary>
        /// Whether the device settings has been set to use fingerprint functionality
        /// </summary>
        public bool UseFingerprint => _settingService.UseFingerprint;

        /// <summary>
        /// Initialises the service to get the hardware information available to the device
        /// </summary>
        /// <returns></returns>
        private async Task Initialise()
        {
            // Get all the fingerprint related information

            var isAvailable = _fingerprint.IsAvailableAsync();
            // Blocks the calling thread, here the constructor, until the plugin reports
            // availability.
            isAvailable.Wait();
            if (isAvailable.Result)
            {
                // Runs only when biometrics are available; otherwise all three hardware flags stay
                // false.
                // Not resumed on the calling thread, which the constructor blocks.
                var authType = await _fingerprint.GetAuthenticationTypeAsync().ConfigureAwait(false);

                // We have provide a builder of the service above - so we know it works.
                HasFaceIdHardware      = (authType == AuthenticationType.Face);

                // Think we can work out iOS Touch ID if it has fingerprint on iOS system.
                if (Platform == nameof(Microsoft.Maui.Devices.DevicePlatform.iOS))
                {
                    // Read from the detected type alone. On iOS HasFingerprintHardware stays false;
                    // elsewhere HasTouchIdHardware stays false.
                    HasTouchIdHardware = !HasFaceIdHardware;
                }
                else
                {
                    // but cannot work out whether this is true on Android (might just be on Windows ?)
                    HasFingerprintHardware = (authType == AuthenticationType.Fingerprint);
                }
            }
        }
    }
}
