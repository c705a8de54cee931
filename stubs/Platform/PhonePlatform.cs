// Stand-in for the phone platform that hosts the app (Android, iOS): it installs the in-memory
// platform services of this folder into MAUI's static hooks, builds the app and opens its window.
using System.Reflection;
using Microsoft.Maui.Dispatching;

namespace Stubs.Platform;

public static class PhonePlatform
{
    public static StandInPreferences Preferences { get; } = new();
    public static StandInConnectivity Connectivity { get; } = new();

    /// <summary>
    /// Does the platform's part: installs the stand-ins with <paramref name="appDataDirectory"/> as
    /// the app's data folder, builds the app with <paramref name="createMauiApp"/> (the program's
    /// MauiProgram.CreateMauiApp) and opens its window.
    /// </summary>
    public static (MauiApp App, Window Window) Start(Func<MauiApp> createMauiApp, string appDataDirectory)
    {
        Directory.CreateDirectory(appDataDirectory);
        DispatcherProvider.SetCurrent(new StandInDispatcherProvider());
        SetHook(typeof(Microsoft.Maui.Storage.Preferences), "SetDefault", Preferences);
        SetHook(typeof(Microsoft.Maui.ApplicationModel.VersionTracking), "SetDefault", new StandInVersionTracking());
        SetHook(typeof(Microsoft.Maui.Storage.SecureStorage), "SetDefault", new StandInSecureStorage());
        SetHook(typeof(Microsoft.Maui.Storage.FileSystem), "SetCurrent", new StandInFileSystem(appDataDirectory));
        SetHook(typeof(Microsoft.Maui.Devices.DeviceInfo), "SetCurrent", new StandInDeviceInfo());
        SetHook(typeof(Microsoft.Maui.ApplicationModel.AppInfo), "SetCurrent", new StandInAppInfo());
        SetHook(typeof(Microsoft.Maui.Networking.Connectivity), "SetCurrent", Connectivity);

        var mauiApp = createMauiApp();
        var application = mauiApp.Services.GetRequiredService<IApplication>();
        var window = (Window)application.CreateWindow(null);
        return (mauiApp, window);
    }

    private static void SetHook(Type type, string name, object implementation)
        => type.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!
               .Invoke(null, new[] { implementation });
}
