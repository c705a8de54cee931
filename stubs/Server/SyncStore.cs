// Stand-in for the server's store of what a device syncs: user profiles with their organisation,
// roles and capabilities, organisations, the unmatched facility, residential facility referrals
// and support plan reviews, first read from Data/sync.json.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Stubs.Server;

public class SyncStore
{
    private static readonly JsonObject Data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "sync.json")))!.AsObject();

    /// <summary>
    /// Profiles by LoginId.
    /// </summary>
    public ConcurrentDictionary<string, JsonObject> Users { get; } = ById(Data["Users"], "LoginId");

    public ConcurrentDictionary<string, JsonObject> Organisations { get; } = ById(Data["Organisations"], "Id");

    public JsonObject UnmatchedFacility { get; } = Data["UnmatchedFacility"]!.DeepClone().AsObject();

    /// <summary>
    /// Residential facility referrals by Id, each with the LoginId of its assessor.
    /// </summary>
    public ConcurrentDictionary<string, JsonObject> ResidentialReferrals { get; } = ById(Data["ResidentialReferrals"], "Id");

    public ConcurrentDictionary<string, JsonObject> SupportPlanReviews { get; } = ById(Data["SupportPlanReviews"], "Id");

    /// <summary>
    /// Paths that answer 500, as a server in trouble does.
    /// </summary>
    public ConcurrentDictionary<string, bool> FailingPaths { get; } = new();

    private static ConcurrentDictionary<string, JsonObject> ById(JsonNode? list, string key) =>
        new(list!.AsArray().Select(x => x!.DeepClone().AsObject()).ToDictionary(x => (string)x[key]!));
}
