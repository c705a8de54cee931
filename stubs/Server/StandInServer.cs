// Stand-in for the program's back-end server: an in-memory ASP.NET Core minimal API on loopback
// with only the endpoints that the program's services call. Sign-in is a plain stand-in.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Stubs.Server;

public static class StandInServer
{
    /// <summary>
    /// Builds the server on <paramref name="url"/> (port 0 takes a free port).
    /// </summary>
    public static WebApplication Build(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();

        // In-memory stores, one per area
        builder.Services.AddSingleton<AnalyticsStore>();
        builder.Services.AddSingleton<SignInStore>();
        builder.Services.AddSingleton<AssessmentStore>();
        builder.Services.AddSingleton<ClientStore>();
        builder.Services.AddSingleton<ReferralStore>();
        builder.Services.AddSingleton<SyncStore>();

        var app = builder.Build();

        // Endpoints, one file per area
        app.MapAnalyticsEndpoints();
        app.MapConnectivityEndpoints();
        app.MapSignInEndpoints();
        app.MapAssessmentEndpoints();
        app.MapClientEndpoints();
        app.MapReferralEndpoints();
        app.MapSyncEndpoints();

        return app;
    }

    /// <summary>
    /// Starts the server on a free loopback port and gives it with its base address;
    /// <paramref name="mapMore"/> maps a host's own endpoints before the start.
    /// </summary>
    public static async Task<(WebApplication App, string BaseAddress)> StartAsync(Action<WebApplication> mapMore = null)
    {
        var app = Build("http://127.0.0.1:0");
        mapMore?.Invoke(app);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return (app, address);
    }
}
