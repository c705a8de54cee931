// Stand-in for the server's store of clients: each client kept as the JSON the program sends,
// with the attachments and the verification codes the server keeps for it.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Stubs.Server;

public class ClientStore
{
    private int _lastId;

    /// <summary>
    /// Clients by ClientId.
    /// </summary>
    public ConcurrentDictionary<string, JsonObject> Clients { get; } = new();

    /// <summary>
    /// Attachments by ClientId, then by kind ("contact" or "episode").
    /// </summary>
    public ConcurrentDictionary<(string ClientId, string Kind), JsonArray> Attachments { get; } = new();

    /// <summary>
    /// The last code made for each ClientId: what the client receives.
    /// </summary>
    public ConcurrentDictionary<string, string> VerificationCodes { get; } = new();

    /// <summary>
    /// A new server id: never a GUID, so the program takes it for a server-assigned one.
    /// </summary>
    public string NextId(string prefix) => $"{prefix}{Interlocked.Increment(ref _lastId):D9}";

    public JsonObject? FindByAgedCareId(string agedCareId) =>
        Clients.Values.FirstOrDefault(x => string.Equals((string?)x["AgedCareID"], agedCareId, StringComparison.OrdinalIgnoreCase));
}
