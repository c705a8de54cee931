// Stand-in for the server's IAT referral endpoints: the referrals assigned to a user (taking in
// the assessments the device cancelled: their status and reason are recorded and the referral is
// no longer assigned), uploads and their status, check-in, check-out and type conversion of
// assessments, a referral's details, their update and new referrals, and the start and check-in
// of support plan reviews. Each needs a signed-in user; a path put in SyncStore.FailingPaths
// answers 500.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Stubs.Server;

public static class ReferralEndpoints
{
    public static void MapReferralEndpoints(this WebApplication app)
    {
        var iat = app.MapGroup("/api/iat").RequireSignIn().AddEndpointFilter(async (context, next) =>
        {
            context.HttpContext.RequestServices.GetRequiredService<ReferralStore>().Count();
            return context.HttpContext.RequestServices.GetRequiredService<SyncStore>().FailingPaths.ContainsKey(context.HttpContext.Request.Path)
                ? Results.Text("The server failed", statusCode: StatusCodes.Status500InternalServerError)
                : await next(context);
        });

        iat.MapPost("/assessments/assigned", (JsonObject request, ReferralStore store) =>
        {
            foreach (var cancelled in (request["CancelledAssessments"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var referralId = (string?)cancelled["ReferralId"];
                if (referralId is not null && store.Assessment(referralId) is { } assessment && (string?)assessment["ID"] == (string?)cancelled["AssessmentId"])
                {
                    foreach (var name in new[] { "Status", "StatusReason", "StatusComment" })
                    {
                        assessment[name] = cancelled[name]?.DeepClone();
                    }
                    store.AssignedTo.TryRemove(referralId, out _);
                }
            }

            var userId = (string?)request["UserId"];
            var only = (string?)request["ReferralId"];
            var assigned = store.AssignedTo.Where(x => x.Value == userId && (only is null || x.Key == only))
                                           .Select(x => store.Referrals.GetValueOrDefault(x.Key))
                                           .OfType<JsonObject>()
                                           .Take((int?)request["Count"] ?? 100);
            return Results.Json(new JsonArray(assigned.Select(x => (JsonNode)x.DeepClone()).ToArray()));
        });

        // The upload replaces what the server had of the referral, keeping whom it is assigned to.
        iat.MapPost("/assessments/upload", (JsonObject upload, ReferralStore store) =>
        {
            if (upload["Assessments"]?.AsArray().FirstOrDefault() is not JsonObject assessment || (string?)upload["AssessmentReferral"]?["ID"] is null)
            {
                return Results.BadRequest();
            }
            assessment["ID"] ??= store.NextId("AS-");
            store.Add(upload, null);
            return Result(assessment);
        });

        iat.MapGet("/assessments/{assessmentId}/status", (string assessmentId, ReferralStore store) =>
        {
            var assessment = store.Referrals.Keys.Select(store.Assessment).FirstOrDefault(x => (string?)x?["ID"] == assessmentId);
            return assessment is null ? Results.NotFound() : Result(assessment);
        });

        iat.MapPost("/assessments/{referralId}/checkin", (string referralId, ReferralStore store) => SetCheckedOut(store, referralId, false));
        iat.MapPost("/assessments/{referralId}/checkout", (string referralId, ReferralStore store) => SetCheckedOut(store, referralId, true));

        iat.MapPost("/assessments/{referralId}/convert", (string referralId, JsonObject conversion, ReferralStore store) =>
        {
            if (store.Assessment(referralId) is not { } assessment)
            {
                return Results.NotFound();
            }
            conversion["ReferralId"] = referralId;
            store.Conversions.Enqueue((JsonObject)conversion.DeepClone());
            assessment["Type"] = conversion["AssessmentType"]?.DeepClone();
            store.Referrals[referralId]["AssessmentReferral"]!["AssessmentType"] = conversion["AssessmentType"]?.DeepClone();
            return Result(assessment);
        });

        iat.MapGet("/referrals/{id}", (string id, ReferralStore store) =>
        {
            if (!store.Referrals.TryGetValue(id, out var referral))
            {
                return Results.NotFound();
            }
            var details = (JsonObject)referral["AssessmentReferral"]!.DeepClone();
            details["AssessmentId"] = store.Assessment(id)?["ID"]?.DeepClone();
            return Results.Json(details);
        });

        // Fields sent as null are left as they are.
        iat.MapPut("/referrals/{id}", (string id, JsonObject update, ReferralStore store) =>
        {
            var referral = store.Referrals.GetOrAdd(id, _ => new JsonObject { ["AssessmentReferral"] = new JsonObject(), ["Assessments"] = new JsonArray() });
            var details = referral["AssessmentReferral"]!.AsObject();
            foreach (var (name, value) in update.Where(x => x.Value is not null).ToList())
            {
                details[name] = value!.DeepClone();
            }
            return Results.Json(details.DeepClone());
        });

        iat.MapPost("/referrals", (JsonObject request, ReferralStore store, ClientStore clients) =>
        {
            var clientId = (string?)request["ClientId"];
            if (clientId is null || !clients.Clients.TryGetValue(clientId, out var client))
            {
                return Results.NotFound();
            }
            var referral = store.Assign(null, client, (string?)request["AssessmentType"] ?? "HomeSupport");
            var details = referral["AssessmentReferral"]!.AsObject();
            foreach (var name in new[] { "Priority", "PriorityReason", "OutletId", "AssessmentSetting", "EndOfLifePathway" })
            {
                details[name] = request[name]?.DeepClone() ?? details[name]?.DeepClone();
            }
            return Results.Json(new JsonObject
            {
                ["ReferralId"] = details["ID"]!.DeepClone(),
                ["EpisodeId"] = details["EpisodeID"]!.DeepClone(),
                ["AssessmentId"] = store.Assessment((string)details["ID"]!)!["ID"]!.DeepClone()
            });
        });

        iat.MapPost("/reviews/{referralId}/start", (string referralId, ReferralStore store) => SetReview(store, referralId, "Started"));
        iat.MapPost("/reviews/{referralId}/checkin", (string referralId, ReferralStore store) => SetReview(store, referralId, "CheckedIn"));
    }

    private static IResult SetReview(ReferralStore store, string referralId, string status)
    {
        if (!store.Referrals.ContainsKey(referralId))
        {
            return Results.NotFound();
        }
        store.Reviews[referralId] = status;
        return Results.Json(new JsonObject { ["Success"] = true });
    }

    private static IResult SetCheckedOut(ReferralStore store, string referralId, bool checkedOut)
    {
        if (store.Assessment(referralId) is not { } assessment)
        {
            return Results.NotFound();
        }
        assessment["IsCheckedOut"] = checkedOut;
        return Result(assessment);
    }

    private static IResult Result(JsonObject assessment) =>
        Results.Json(new JsonObject { ["Success"] = true, ["AssessmentId"] = assessment["ID"]?.DeepClone(), ["Status"] = assessment["Status"]?.DeepClone() });
}
