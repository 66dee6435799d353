using System.Text.Json.Nodes;
using Obsaria.Signage.Cloud.Protocol;

namespace Obsaria.Signage.Cloud.ClientCore;

/// <summary>The offline answer to "Cloud was unreachable": the next device report carries
/// RUNNING_VERSION_REVOKED when the running version is on the kill list. Deliberately NOT a drain item:
/// it re-offers every cycle, so a Cloud that was down when this version shipped still learns after it
/// returns.</summary>
public sealed class RevocationReporting : IUpdateReporting
{
    public const string ReportCode = "RUNNING_VERSION_REVOKED";

    private readonly RevocationStore _store;
    private readonly string _runningVersion;
    private readonly TimeProvider _clock;

    public RevocationReporting(RevocationStore store, string runningVersion, TimeProvider? clock = null)
    {
        _store = store;
        _runningVersion = runningVersion;
        _clock = clock ?? TimeProvider.System;
    }

    public JsonObject? PendingReport()
    {
        var best = _store.Best();
        // The check runs on every call against the current store, so a notice offered after
        // startup shows up in the next report.
        if (best is null || !best.Notice.Revokes(_runningVersion))
        {
            return null;
        }
        return new JsonObject
        {
            ["code"] = ReportCode,
            ["at"] = Timestamps.Format(_clock.GetUtcNow()),
            // A fixed string plus the serial — never the signed blob.
            ["message"] = $"running {_runningVersion} is revoked by notice serial {best.Notice.Serial}",
        };
    }

    // Never cleared on send: re-reporting is safe and ensures Cloud sees it after an outage.
    public void MarkReported()
    {
    }
}
