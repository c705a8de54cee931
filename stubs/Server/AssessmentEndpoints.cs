// Stand-in for the server's assessment configuration endpoints: the assessment versions, the
// questionnaires of a UI version, and a version of the health-condition list.
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Stubs.Server;

public static class AssessmentEndpoints
{
    public static void MapAssessmentEndpoints(this WebApplication app)
    {
        var endpoints = app.MapGroup("/api").RequireSignIn();

        endpoints.MapGet("/assessments/versions", (AssessmentStore store) => Json(store.Versions));

        endpoints.MapGet("/assessments/questionnaires/{type}/{assessmentVersionId}/{uiVersionNumber}", (string type, string assessmentVersionId, string uiVersionNumber, AssessmentStore store) =>
            Json(store.FindQuestionnaire(type, double.Parse(assessmentVersionId, CultureInfo.InvariantCulture), double.Parse(uiVersionNumber, CultureInfo.InvariantCulture))));

        endpoints.MapGet("/lovs/healthconditions/{version}", (string version, AssessmentStore store) => Json(store.FindHealthConditions(version)));
    }

    private static IResult Json(JsonNode? node) => node is null ? Results.NotFound() : Results.Text(node.ToJsonString(), "application/json");
}
