using CommunityToolkit.Maui.Core;
using Microsoft.Maui.ApplicationModel;
using static Microsoft.Maui.ApplicationModel.Permissions;
using Toolbox.Mobile.Core.Log.Loggers;
using Toolbox.Mobile.Ui.Services.Interfaces;

namespace Toolbox.Mobile.Ui.Services.Implementations
{
    /// <summary>
    /// Service class to handle Permissions management
    /// 
    /// For IOS special handling see
    /// https://learn.microsoft.com/en-gb/dotnet/maui/platform-integration/appmodel/permissions?tabs=ios
    /// </summary>
    public class PermissionsService : IPermissionsService
    {
        private IMessageService _messageService;

        /// <summary>
        /// Constructor requiring a message service handler for dialogs
        /// with the user
        /// </summary>
        /// <param name="messageService"></param>
        public PermissionsService(IMessageService messageService)
        {
            _messageService = messageService;
        }

        /// <summary>
        /// Get permission
        /// </summary>
        /// <returns>Status of the permission</returns>
        public async Task<PermissionStatus> GetPermission<TPermission>() where TPermission : BasePermission, new()
        {
            // This always reports Granted without asking the platform. So
            // CheckAndRequestPermission always returns true and never reaches its prompt, request
            // or toast paths.
            return PermissionStatus.Granted;
        }

        /// <summary>
        /// Check and request permissions
        /// </summary>
        /// <param name="rationale">Text the user will see why this is required</param>
        /// <returns>True if we have permission for use of this service</returns>
        public async Task<bool> CheckAndRequestPermission<TPermission>(string rationale) where TPermission : BasePermission, new()
        {
            PermissionStatus status = await GetPermission<TPermission>();
            // The type name is used in the dialog and toast text, and lowercased inside sentences.
            var nameOfPermission = typeof(TPermission).Name;

            // Set when the user is sent to settings, so the denial toast below is not shown as
            // well.
            bool navigatedToSettings = false;

            Logger.Debug($"Permission {nameOfPermission} started with status {status}");

            if (status != PermissionStatus.Granted)
            {
                // Giving user a choice to exit receipt generate process as don't want to allow them to continue as has to have camera permissions
                if (status == PermissionStatus.Denied && DeviceInfo.Platform == DevicePlatform.iOS)
                {
                    // https://learn.microsoft.com/en-gb/answers/questions/824344/replacement-of-xamarin-app-version-info-in-net-ma

                    Logger.Debug($"Permission {nameOfPermission} iOS prompting to go to settings UI to fix permission");

                    // Only on iOS is a denied permission handled through settings alone; no
                    // request is made on this path. Declining leaves the status Denied, and the
                    // toast then shows.
                    if (await _messageService.AskQuestion($"{nameOfPermission} permission required", $"To use this feature, please grant the {nameOfPermission.ToLowerInvariant()} permission." + Environment.NewLine + "You can enable it in the application settings.", "Open settings", "Close"))
                    {
                        Logger.Debug($"Permission {nameOfPermission} iOS gone to settings UI to fix permission");

                        // Send user to the settings
                        AppInfo.Current.ShowSettingsUI();

                        navigatedToSettings = true;
                    }
                }
                else
                {
                    // Prompt the user with additional information as to why the permission is needed.
                    if (Permissions.ShouldShowRationale<TPermission>())
                    {
                        Logger.Debug($"Permission {nameOfPermission} Need to prompt user with rational as they havent granted permission yet");

                        // Giving user a choice to exit receipt generate process as don't want to allow them to continue as has to have camera permissions
                        if (await _messageService.AskQuestion($"{nameOfPermission} permission required", $"To use this feature, please grant the {nameOfPermission.ToLowerInvariant()} permission." + Environment.NewLine + "You can enable it in the application settings.", "Open settings", "Close"))
                        {
                            Logger.Debug($"Permission {nameOfPermission} gone to settings UI to fix permission");
                            // Send user to the settings
                            AppInfo.Current.ShowSettingsUI();

                            navigatedToSettings = true;
                        }
                    }

                    // Request user access
                    status = await Permissions.RequestAsync<TPermission>();

                    Logger.Debug($"Permission {nameOfPermission} rerequested permission, set to {status}");
                }
            }

            // Handle negative
            if (status == PermissionStatus.Denied && !navigatedToSettings)
            {
                await _messageService.ShowToast($"Permission for {nameOfPermission} denied feature disabled", ToastDuration.Short);
            }

            return status == PermissionStatus.Granted;
        }
    }
}
