using System.Text.Json.Nodes;
using Obsaria.Signage.Cloud.Protocol;

namespace Obsaria.Signage.Cloud.ClientCore;

/// <summary>What an <c>update</c> command came to, and whether the player must relaunch so the next
/// start applies it.</summary>
public sealed record UpdateCommandOutcome(CommandResult Result, bool RelaunchRequired);

/// <summary>Runs an <c>update</c> command: stages the release, then either leaves it for the next
/// start to apply (relaunch) or, when the install folder is read-only, hands it to the updater.</summary>
public sealed class UpdateCommandHandler
{
    private readonly UpdateStaging _staging;
    private readonly UpdateApplier _applier;
    private readonly Action<string>? _log;
    private readonly UpdateHandoff _handoff;
    private readonly Func<bool> _installWritable;

    /// <param name="log">Where each command's outcome is told; null: nowhere.</param>
    public UpdateCommandHandler(UpdateStaging staging, UpdateApplier applier, Action<string>? log,
        UpdateHandoff handoff, Func<bool> installWritable)
    {
        _staging = staging;
        _applier = applier;
        _log = log;
        _handoff = handoff;
        _installWritable = installWritable;
    }

    public async Task<UpdateCommandOutcome> RunAsync(JsonObject args, CancellationToken ct)
    {
        StagedUpdate staged;
        try
        {
            staged = await _staging.StageAsync(args, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (FailureReason(ex, ct) is { } reason)
        {
            _log?.Invoke("update refused: " + reason);
            return new UpdateCommandOutcome(CommandResult.Failed(reason), false);
        }
        if (_installWritable())
        {
            _log?.Invoke($"update {staged.Version} staged; relaunching to apply it");
            return new UpdateCommandOutcome(Done(staged.Version, "staged"), true);
        }
        HandoffResult handed = _handoff.Hand(_applier);
        _log?.Invoke($"update {staged.Version} handoff to the updater -> {handed.Outcome} {handed.Reason}");
        return new UpdateCommandOutcome(
            handed.Outcome == HandoffOutcome.Handed ? Done(staged.Version, "handed_off") : CommandResult.Failed(handed.Reason ?? "handoff_failed"),
            false);
    }

    private static CommandResult Done(string version, string outcome) =>
        CommandResult.Done(new JsonObject { ["version"] = version, ["outcome"] = outcome });

    private static string? FailureReason(Exception ex, CancellationToken ct) => ex switch
    {
        UpdateRefusedException refused => refused.Reason,
        ProtocolException missing => missing.Reason,
        // HttpClient's own timeout surfaces as a cancellation the caller did not ask for.
        HttpRequestException => "download_failed",
        OperationCanceledException when !ct.IsCancellationRequested => "download_failed",
        InvalidDataException => "archive_invalid",
        IOException or UnauthorizedAccessException => "stage_failed",
        _ => null,
    };
}
