// Stand-in for the server's sync endpoints: the signed-in user's profile, the handshake that
// answers the user's capabilities, the user's organisation, the users of an organisation, the unmatched
// facility, the user's residential facility referrals and their uploads, and the current support
// plan reviews of a user. Each needs a signed-in user.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Stubs.Server;

public static class SyncEndpoints
{
    public static void MapSyncEndpoints(this WebApplication app)
    {
        var endpoints = app.MapGroup("/api").RequireSignIn().AddEndpointFilter(async (context, next) =>
            context.HttpContext.RequestServices.GetRequiredService<SyncStore>().FailingPaths.ContainsKey(context.HttpContext.Request.Path)
                ? Results.Text("The server failed", statusCode: StatusCodes.Status500InternalServerError)
                : await next(context));

        endpoints.MapGet("/users/profile", (HttpRequest request, SyncStore store) => Json(Profile(request, store)));

        endpoints.MapGet("/users", (string organisationId, SyncStore store) =>
            List(store.Users.Values.Where(x => (string?)x["OrganisationId"] == organisationId)));

        endpoints.MapPost("/handshake", (HttpRequest request, SyncStore store) =>
            Json(Profile(request, store) is { } profile ? new JsonObject { ["Capabilities"] = profile["Capabilities"]?.DeepClone() ?? new JsonArray() } : null));

        endpoints.MapGet("/organisations", (HttpRequest request, SyncStore store) =>
            List(store.Organisations.Values.Where(x => (string?)x["Id"] == (string?)Profile(request, store)?["OrganisationId"])));

        endpoints.MapGet("/facilities/unmatched", (SyncStore store) => Json(store.UnmatchedFacility));

        endpoints.MapGet("/residential/referrals", (HttpRequest request, SyncStore store) =>
            List(store.ResidentialReferrals.Values.Where(x => (string?)x["AssessorId"] == User(request))));

        // An upload of a referral that is not the user's is refused.
        endpoints.MapPut("/residential/referrals/{id}", (string id, bool backup, bool complete, HttpRequest request, JsonObject referral, SyncStore store) =>
        {
            if (!store.ResidentialReferrals.TryGetValue(id, out var kept) || (string?)kept["AssessorId"] != User(request))
            {
                return Results.Conflict(new JsonObject { ["Message"] = $"Referral {id} is not assigned to {User(request)}" });
            }
            referral["IsBackup"] = backup;
            referral["IsComplete"] = complete;
            store.ResidentialReferrals[id] = referral;
            return Json(referral);
        });

        // Reviews not yet completed or cancelled are current.
        endpoints.MapGet("/iat/reviews", (string loginId, SyncStore store) =>
            List(store.SupportPlanReviews.Values.Where(x => (string?)x["AssessorId"] == loginId && (string?)x["Review"]?["Status"] is "Pending" or "InProgress")));
    }

    private static string? User(HttpRequest request) => request.HttpContext.RequestServices.GetRequiredService<SignInStore>().UserOf(request);

    private static JsonObject? Profile(HttpRequest request, SyncStore store) => User(request) is { } user ? store.Users.GetValueOrDefault(user) : null;

    private static IResult Json(JsonNode? node) => node is null ? Results.NotFound() : Results.Text(node.ToJsonString(), "application/json");

    private static IResult List(IEnumerable<JsonObject> items) => Json(new JsonArray(items.Select(x => (JsonNode)x.DeepClone()).ToArray()));
}
