// Stand-in for the server's store of IAT referrals: each referral kept as the JSON the program
// takes ({ AssessmentReferral, Assessments }), with the user it is assigned to, the type
// conversions handed in, and the support plan reviews started. Data/Referrals holds the referrals
// it starts with.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Stubs.Server;

public class ReferralStore
{
    private int _lastId;
    private int _requests;

    public ReferralStore()
    {
        foreach (var referral in JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "Referrals", "referrals.json")))!.AsArray().OfType<JsonObject>())
        {
            var assignedTo = (string?)referral["AssignedTo"];
            referral.Remove("AssignedTo");
            Add(referral, assignedTo);
        }
    }

    /// <summary>
    /// Referrals by their id.
    /// </summary>
    public ConcurrentDictionary<string, JsonObject> Referrals { get; } = new();

    /// <summary>
    /// The user each referral is assigned to, by referral id.
    /// </summary>
    public ConcurrentDictionary<string, string> AssignedTo { get; } = new();

    public ConcurrentQueue<JsonObject> Conversions { get; } = new();

    /// <summary>
    /// The status of each support plan review ("Started", "CheckedIn"), by referral id.
    /// </summary>
    public ConcurrentDictionary<string, string> Reviews { get; } = new();

    /// <summary>
    /// The calls the referral endpoints have had.
    /// </summary>
    public int Requests => _requests;

    public void Count() => Interlocked.Increment(ref _requests);

    public string NextId(string prefix) => $"{prefix}{Interlocked.Increment(ref _lastId):D9}";

    public void Add(JsonObject referral, string? assignedTo)
    {
        var id = (string)referral["AssessmentReferral"]!["ID"]!;
        Referrals[id] = referral;
        if (assignedTo is not null)
        {
            AssignedTo[id] = assignedTo;
        }
    }

    /// <summary>
    /// A new referral for the client, assigned to the user, with its assessment pending
    /// determination.
    /// </summary>
    public JsonObject Assign(string userId, JsonObject client, string assessmentType = "HomeSupport")
    {
        var id = NextId("R-");
        var referral = new JsonObject
        {
            ["AssessmentReferral"] = new JsonObject
            {
                ["ID"] = id,
                ["AssessmentReferralId"] = id,
                ["EpisodeID"] = NextId("E-"),
                ["ClientId"] = client["ClientId"]?.DeepClone(),
                ["Client"] = client.DeepClone(),
                ["Status"] = "Accepted",
                ["AssessmentType"] = assessmentType,
                ["AssessmentSetting"] = "Non-Hospital",
                ["Priority"] = "Standard",
                ["OutletId"] = "O-1",
                ["OutletName"] = "North outlet",
                ["IssueDate"] = DateTimeOffset.Now.AddDays(-1),
                ["AcceptanceDate"] = DateTimeOffset.Now,
                ["KpiDueDate"] = DateTimeOffset.Now.AddDays(28)
            },
            ["Assessments"] = new JsonArray(new JsonObject
            {
                ["ID"] = NextId("AS-"),
                ["Type"] = assessmentType,
                ["Status"] = "AssessmentPendingDetermination",
                ["NsafVersionNumber"] = "12.1",
                ["UIVersionNumber"] = 1.0,
                ["IsCheckedOut"] = false
            })
        };
        Add(referral, userId);
        return referral;
    }

    public JsonObject? Assessment(string referralId) =>
        Referrals.GetValueOrDefault(referralId)?["Assessments"]?.AsArray().FirstOrDefault() as JsonObject;
}
