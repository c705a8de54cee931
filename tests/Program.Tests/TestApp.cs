using Microsoft.AspNetCore.Builder;
using Stubs.Platform;
using Stubs.Server;
using Toolbox.Mobile;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests;

/// <summary>
/// The program as the phone starts it: the platform stand-in, MauiProgram.CreateMauiApp(), its
/// window open, over an app-data folder of its own; the server stand-in runs on a free loopback
/// port and the settings point the program at it.
/// </summary>
public static class TestApp
{
    private static readonly Lazy<(WebApplication App, string BaseAddress)> StartedServer = new(() =>
        StandInServer.StartAsync().GetAwaiter().GetResult());

    private static readonly Lazy<(MauiApp App, Window Window)> Started = new(() =>
    {
        // Set before the start: the program's services reach their hosts from the start.
        foreach (var host in new[] { "EnvironmentHost", "GoogleAnalyticsHost" })
        {
            PhonePlatform.Preferences.Set(host, ServerAddress);
        }
        return PhonePlatform.Start(MauiProgram.CreateMauiApp,
                                   Path.Combine(Path.GetTempPath(), "toolbox-tests-" + Guid.NewGuid().ToString("N")));
    });

    public static MauiApp App => Started.Value.App;

    public static Window Window => Started.Value.Window;

    public static WebApplication Server => StartedServer.Value.App;

    public static string ServerAddress => StartedServer.Value.BaseAddress;

    public static T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();

    public static T ServerGet<T>() where T : notnull => Server.Services.GetRequiredService<T>();
}
