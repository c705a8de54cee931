// Stand-in for the server's store of assessment configuration: the assessment versions, the
// questionnaires of each UI version and the versioned health-condition lists, read from
// Data/Assessments.
using System.Text.Json.Nodes;

namespace Stubs.Server;

public class AssessmentStore
{
    private static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "Data", "Assessments");

    public JsonArray Versions { get; } = Read("versions.json").AsArray();

    public List<JsonObject> Questionnaires { get; } = Directory.GetFiles(Path.Combine(Folder, "Questionnaires"), "*.json")
                                                               .Select(file => JsonNode.Parse(File.ReadAllText(file))!.AsObject())
                                                               .ToList();

    public JsonArray HealthConditions { get; } = Read("healthconditions.json").AsArray();

    public JsonObject? FindQuestionnaire(string type, double assessmentVersionId, double uiVersionNumber) =>
        Questionnaires.FirstOrDefault(q => (string?)q["Type"] == type
                                           && Math.Round((double)q["AssessmentVersionId"]!, 1) == Math.Round(assessmentVersionId, 1)
                                           && Math.Round((double)q["UIVersionNumber"]!, 1) == Math.Round(uiVersionNumber, 1));

    public JsonNode? FindHealthConditions(string version) => HealthConditions.FirstOrDefault(h => (string?)h!["Version"] == version);

    private static JsonNode Read(string file) => JsonNode.Parse(File.ReadAllText(Path.Combine(Folder, file)))!;
}
