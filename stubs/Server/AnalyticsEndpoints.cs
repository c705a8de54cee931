// Stand-in for the Google Analytics collect endpoint (Measurement Protocol): takes batches posted
// with the right api_secret and measurement_id and keeps them in memory.
using System.Collections.Concurrent;
using System.Text.Json;

namespace Stubs.Server;

/// <summary>
/// The analytics property the stand-in takes events for, and the batches it accepted.
/// </summary>
public class AnalyticsStore
{
    public string ApiSecret { get; } = "stand-in-secret";

    public string MeasurementId { get; } = "G-STANDIN";

    public ConcurrentQueue<JsonElement> Batches { get; } = new();
}

public static class AnalyticsEndpoints
{
    public static WebApplication MapAnalyticsEndpoints(this WebApplication app)
    {
        app.MapPost("/mp/collect", (string api_secret, string measurement_id, JsonElement batch, AnalyticsStore store) =>
        {
            if (api_secret != store.ApiSecret || measurement_id != store.MeasurementId)
            {
                return Results.Text("Unknown api_secret or measurement_id", statusCode: StatusCodes.Status403Forbidden);
            }
            store.Batches.Enqueue(batch);
            return Results.NoContent();
        });
        return app;
    }
}
