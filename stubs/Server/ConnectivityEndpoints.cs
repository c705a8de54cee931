// Stand-in for the hosts that the connectivity service checks (the internet check's host and the
// server's health check) and for the server's downloadable files (Data/Files).
namespace Stubs.Server;

public static class ConnectivityEndpoints
{
    public static WebApplication MapConnectivityEndpoints(this WebApplication app)
    {
        app.MapGet("/", () => Results.Ok());

        app.MapGet("/api/health", () => Results.Json(new { status = "Healthy" }));

        app.MapGet("/files/{name}", (string name) =>
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Data", "Files", Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path) : Results.NotFound();
        });

        return app;
    }
}
