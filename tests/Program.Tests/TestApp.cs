using Stubs.Platform;
using Toolbox.Mobile;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests;

/// <summary>
/// The program as the phone starts it: the platform stand-in, MauiProgram.CreateMauiApp(), its
/// window open, over an app-data folder of its own.
/// </summary>
public static class TestApp
{
    private static readonly Lazy<(MauiApp App, Window Window)> Started = new(() =>
        PhonePlatform.Start(MauiProgram.CreateMauiApp,
                            Path.Combine(Path.GetTempPath(), "toolbox-tests-" + Guid.NewGuid().ToString("N"))));

    public static MauiApp App => Started.Value.App;

    public static Window Window => Started.Value.Window;

    public static T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();
}
