// Stand-in for the server's client endpoints: fetch, search, duplicates, registration, updates
// checked against the row version, wallet checks, verification codes, notes and attachments;
// and the lists of values, from Data/lovs.json. Each needs a signed-in user.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Stubs.Server;

public static class ClientEndpoints
{
    public static void MapClientEndpoints(this WebApplication app)
    {
        app.MapGet("/api/lovs", () => Results.Text(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "lovs.json")), "application/json")).RequireSignIn();

        var clients = app.MapGroup("/api/clients").RequireSignIn();

        clients.MapGet("/{id}", (string id, ClientStore store) => Found(store.Clients.GetValueOrDefault(id)));
        clients.MapGet("/search/{id}", (string id, ClientStore store) => Found(store.Clients.GetValueOrDefault(id)));
        clients.MapGet("/agedcareid/{agedCareId}", (string agedCareId, ClientStore store) => Found(store.FindByAgedCareId(agedCareId)));

        clients.MapGet("/search", (string? agedCareId, string? firstName, string? lastName, string? birthDate, ClientStore store) =>
            List(store.Clients.Values.Where(x => (agedCareId is null || string.Equals((string?)x["AgedCareID"], agedCareId, StringComparison.OrdinalIgnoreCase))
                                                 && StartsWith(x["FirstName"], firstName)
                                                 && StartsWith(x["LastName"], lastName)
                                                 && SameDate(x["BirthDate"], birthDate))));

        clients.MapGet("/duplicates", (string firstName, string lastName, string? birthDate, ClientStore store) =>
            List(store.Clients.Values.Where(x => string.Equals(((string?)x["FirstName"])?.Trim(), firstName.Trim(), StringComparison.OrdinalIgnoreCase)
                                                 && string.Equals(((string?)x["LastName"])?.Trim(), lastName.Trim(), StringComparison.OrdinalIgnoreCase)
                                                 && SameDate(x["BirthDate"], birthDate))));

        clients.MapPost("/", (JsonObject client, ClientStore store) =>
        {
            var clientId = store.NextId("1-");
            client["ClientId"] = clientId;
            client["AgedCareID"] = store.NextId("AC");
            client["RowVersion"] = 1;
            foreach (var address in (client["StructuredAddresses"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                address["ID"] = store.NextId("A-");
            }
            store.Clients[clientId] = client;
            return Results.Json(new JsonObject { ["ClientId"] = clientId, ["AgedCareID"] = client["AgedCareID"]!.DeepClone(), ["IsRetryRequired"] = false });
        });

        // Fields sent as null are left as they are; a stale row version is refused.
        clients.MapPut("/{id}", (string id, JsonObject update, ClientStore store) =>
        {
            if (!store.Clients.TryGetValue(id, out var client))
            {
                return Results.NotFound();
            }
            lock (client)
            {
                var rowVersion = (int)client["RowVersion"]!;
                if ((int?)update["RowVersion"] != rowVersion)
                {
                    return Results.Conflict(new JsonObject { ["Message"] = $"Row version {update["RowVersion"]} is stale, the client is at {rowVersion}" });
                }
                foreach (var (name, value) in update.Where(x => x.Value is not null && x.Key is not ("ClientId" or "AgedCareID")).ToList())
                {
                    client[name] = value!.DeepClone();
                }
                client["RowVersion"] = rowVersion + 1;
                return Results.Json(client.DeepClone());
            }
        });

        clients.MapPost("/{id}/walletcheck", (string id, JsonObject walletCheck, ClientStore store) =>
        {
            if (!store.Clients.TryGetValue(id, out var client))
            {
                return Results.NotFound();
            }
            client["WalletCheckStatus"] = walletCheck["Status"]?.DeepClone();
            client["WalletChecks"] = walletCheck["WalletChecks"]?.DeepClone();
            return Results.Json(new JsonObject { ["IsSuccess"] = true });
        });

        clients.MapPost("/{id}/verificationcodes", (string id, ClientStore store) =>
        {
            if (!store.Clients.ContainsKey(id))
            {
                return Results.NotFound();
            }
            store.VerificationCodes[id] = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            return Results.Json(new JsonObject { ["IsSuccess"] = true });
        });

        clients.MapGet("/{id}/verificationcodes/{code}", (string id, string code, ClientStore store) =>
            Results.Json(new JsonObject { ["IsValid"] = store.VerificationCodes.TryGetValue(id, out var sent) && sent == code }));

        clients.MapGet("/{id}/notes", (string id, ClientStore store) =>
            store.Clients.TryGetValue(id, out var client) ? Results.Json(client["ClientNotes"]?.DeepClone() ?? new JsonArray()) : Results.NotFound());

        clients.MapGet("/{id}/attachments/{kind}", (string id, string kind, ClientStore store) =>
            Results.Json(store.Attachments.GetValueOrDefault((id, kind))?.DeepClone() ?? new JsonArray()));
    }

    private static IResult Found(JsonObject? client) => client is null ? Results.NotFound() : Results.Json(client.DeepClone());

    private static IResult List(IEnumerable<JsonObject> clients) => Results.Json(new JsonArray(clients.Select(x => (JsonNode)x.DeepClone()).ToArray()));

    private static bool StartsWith(JsonNode? value, string? prefix) =>
        prefix is null || (((string?)value)?.StartsWith(prefix.Trim(), StringComparison.OrdinalIgnoreCase) ?? false);

    private static bool SameDate(JsonNode? value, string? date) =>
        date is null || (value is not null && DateTimeOffset.Parse((string)value!, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) == date);
}
