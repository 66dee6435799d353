using System.Text.Json.Nodes;

namespace Obsaria.Signage.Cloud.ClientCore;

/// <summary>What a command came to, as the heartbeat's <c>command_results</c> carries it.</summary>
public sealed record CommandResult(string Status, JsonObject Result)
{
    public const string DoneStatus = "done";
    public const string FailedStatus = "failed";

    public static CommandResult Done(JsonObject result) => new(DoneStatus, result);

    public static CommandResult Failed(string reason) => new(FailedStatus, new JsonObject { ["reason"] = reason });
}
