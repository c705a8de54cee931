using Microsoft.AspNetCore.Builder;
using Stubs.Platform;
using Stubs.Server;
using Toolbox.Mobile;
using Toolbox.Mobile.Services.Interfaces;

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
        StandInServer.StartAsync(TestEndpoints.Map).GetAwaiter().GetResult());

    private static readonly Lazy<(MauiApp App, Window Window)> Started = new(() =>
    {
        // Set before the start: the program's services reach their hosts from the start.
        foreach (var host in new[] { "EnvironmentHost", "GoogleAnalyticsHost", "InternetCheckHost" })
        {
            PhonePlatform.Preferences.Set(host, ServerAddress);
        }
        var started = PhonePlatform.Start(MauiProgram.CreateMauiApp,
                                          Path.Combine(Path.GetTempPath(), "toolbox-tests-" + Guid.NewGuid().ToString("N")));

        // The connectivity service's first checks run in the background and end with a
        // re-authentication: wait for it, so that no test runs alongside them.
        SpinWait.SpinUntil(() => ServerGet<SignInStore>().Reauthentications > 0, TimeSpan.FromSeconds(30));
        started.App.Services.GetRequiredService<IConnectivityService>().PerformReAuthenticateNow().GetAwaiter().GetResult();
        return started;
    });

    public static MauiApp App => Started.Value.App;

    public static Window Window => Started.Value.Window;

    public static WebApplication Server => StartedServer.Value.App;

    public static string ServerAddress => StartedServer.Value.BaseAddress;

    public static T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();

    public static T ServerGet<T>() where T : notnull => Server.Services.GetRequiredService<T>();
}
