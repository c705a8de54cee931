using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Stubs.Server;

namespace Program.Tests;

/// <summary>
/// Endpoints the tests add to the server stand-in: one for a signed-in user that answers with the
/// headers it got, one that answers a chosen status, and one that reports a concurrency error on
/// its first call.
/// </summary>
public static class TestEndpoints
{
    private static readonly ConcurrentDictionary<string, int> Calls = new();

    public static void Map(WebApplication app)
    {
        app.MapGet("/test/headers", (HttpRequest request) => Results.Json(request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString())))
           .RequireSignIn();

        app.MapPost("/test/status/{code:int}", (int code) => Results.Text($"status {code}", statusCode: code));

        app.MapPost("/test/busy/{id}", (string id) => Calls.AddOrUpdate(id, 1, (_, n) => n + 1) == 1
            ? Results.Text("""{"TransactionStatus":{"Code":"SBL-DAT-00523","Message":"Record is being updated"}}""", "application/json")
            : Results.Json(new { Result = $"call {Calls[id]}" }));
    }
}
