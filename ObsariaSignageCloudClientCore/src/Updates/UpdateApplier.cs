using System.Diagnostics;
using System.Text.Json.Nodes;
using Obsaria.Signage.Cloud.Protocol;

namespace Obsaria.Signage.Cloud.ClientCore;

/// <summary>
/// Puts a staged update in place of the running install and sees it through its trial: backup,
/// replace, relaunch, a health check that commits it, or a rollback at the next start when it never
/// committed. Its state (the staged update, the trial, the reports still to send) is one JSON file
/// in the work folder, so each step survives the relaunch between them. It reports what it applied,
/// rolled back or refused.
/// </summary>
public sealed class UpdateApplier : IUpdateReporting
{
    private const string ApplyingPhase = "applying";
    private const string AppliedPhase = "applied";
    private const string TrialPhase = "trial";

    private readonly IUpdateFileSystem _fs;
    private readonly string _statePath;
    private readonly string _backupDir;
    private readonly string _installDir;
    private readonly IStagedImageCheck _imageCheck;
    // The health check, the update command and the heartbeat reach the state from their own threads.
    private readonly object _gate = new();

    /// <param name="imageCheck">Null: the <see cref="WindowsPlayerImage"/> check.</param>
    /// <param name="stagingDir">Null: "staging" in <paramref name="workDir"/>.</param>
    public UpdateApplier(IUpdateFileSystem fs, string workDir, string exePath, string version,
        IStagedImageCheck? imageCheck, string? stagingDir)
    {
        _fs = fs;
        _statePath = Path.Combine(workDir, "applier-state.json");
        _backupDir = Path.Combine(workDir, "backup");
        // No executable path means no install folder; nothing is applied then.
        _installDir = string.IsNullOrEmpty(exePath) ? "" : Path.GetDirectoryName(Path.GetFullPath(exePath)) ?? "";
        Version = version;
        _imageCheck = imageCheck ?? new PlayerImageCheck();
        StagingDir = stagingDir ?? Path.Combine(workDir, "staging");
    }

    /// <summary>A refusal for a version about to be applied, or null to let it through.</summary>
    public Func<string, string?>? ApplyGuard { get; set; }

    /// <summary>The running version.</summary>
    public string Version { get; }

    /// <summary>Where <see cref="UpdateStaging"/> unpacks payloads.</summary>
    internal string StagingDir { get; }

    /// <summary>The update waiting to be applied, or null.</summary>
    internal StagedUpdate? Staged
    {
        get
        {
            lock (_gate)
            {
                return ReadStaged(Load());
            }
        }
    }

    /// <summary>Null when the extracted folder holds a launchable player of that version.</summary>
    internal string? CheckImage(string dir, string version) =>
        _imageCheck.FolderRefusalFor(dir, ArchiveLayout.Player, version);

    internal void Stage(StagedUpdate staged)
    {
        lock (_gate)
        {
            var state = Load();
            if (ReadStaged(state) is { } previous && previous.Path != staged.Path)
            {
                UpdateFiles.TryDeleteDirectory(previous.Path);
            }
            state["staged"] = new JsonObject
            {
                ["version"] = staged.Version,
                ["path"] = staged.Path,
                ["sha256"] = staged.Sha256,
                ["download_url"] = staged.DownloadUrl,
                ["signature"] = staged.Signature,
            };
            Save(state);
        }
    }

    /// <summary>Forgets the staged update; its files go too unless someone else now owns them.</summary>
    internal void ClearStaged(bool deleteFiles)
    {
        lock (_gate)
        {
            var state = Load();
            if (ReadStaged(state) is { } staged && deleteFiles)
            {
                UpdateFiles.TryDeleteDirectory(staged.Path);
            }
            state.Remove("staged");
            Save(state);
        }
    }

    public StartupAction OnStartup()
    {
        lock (_gate)
        {
            var state = Load();
            if (state["trial"] is JsonObject trial)
            {
                // The first start after an apply is the trial; any later start finds it uncommitted
                // (as does one after an apply that broke off midway).
                if (UpdateFiles.Str(trial, "phase") != AppliedPhase)
                {
                    return StartupAction.ApplyRollback;
                }
                trial["phase"] = TrialPhase;
                Save(state);
                return StartupAction.BeginTrial;
            }
            return ReadStaged(state) is null ? StartupAction.None : StartupAction.Apply;
        }
    }

    /// <summary>Checks the staged update (guard, then image), backs up the running install and
    /// replaces it. The next start then begins the trial.</summary>
    public ApplyResult ApplyStaged()
    {
        lock (_gate)
        {
            var state = Load();
            if (ReadStaged(state) is not { } staged)
            {
                return new ApplyResult(false, null, "nothing_staged");
            }
            string? refusal = ApplyGuard?.Invoke(staged.Version) ?? CheckImage(staged.Path, staged.Version);
            if (refusal is not null)
            {
                state.Remove("staged");
                AddReport(state, "UPDATE_REFUSED", $"{staged.Version} refused: {refusal}");
                Save(state);
                UpdateFiles.TryDeleteDirectory(staged.Path);
                return new ApplyResult(false, staged.Version, refusal);
            }
            try
            {
                UpdateFiles.TryDeleteDirectory(_backupDir);
                UpdateFiles.CopyTree(_installDir, _backupDir);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // Nothing was replaced; the update stays staged for the next start.
                return new ApplyResult(false, staged.Version, "backup_failed: " + ex.Message);
            }
            state.Remove("staged");
            // Recorded before the first file is replaced: a start after a crash midway rolls back.
            var trial = new JsonObject { ["version"] = staged.Version, ["previous"] = Version, ["phase"] = ApplyingPhase };
            state["trial"] = trial;
            Save(state);
            try
            {
                UpdateFiles.Overlay(staged.Path, _installDir);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Rollback("apply_failed: " + ex.Message);
                return new ApplyResult(false, staged.Version, "apply_failed: " + ex.Message);
            }
            trial["phase"] = AppliedPhase;
            Save(state);
            UpdateFiles.TryDeleteDirectory(staged.Path);
            return new ApplyResult(true, staged.Version, null);
        }
    }

    /// <summary>Restores the backup of the install the trial replaced. False when there is no trial
    /// or the restore failed (the next start tries again).</summary>
    public bool Rollback(string reason)
    {
        lock (_gate)
        {
            var state = Load();
            if (state["trial"] is not JsonObject trial)
            {
                return false;
            }
            try
            {
                UpdateFiles.Overlay(_backupDir, _installDir);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
            state.Remove("trial");
            AddReport(state, "UPDATE_ROLLED_BACK",
                $"{UpdateFiles.Str(trial, "version")} rolled back to {UpdateFiles.Str(trial, "previous")}: {reason}");
            Save(state);
            UpdateFiles.TryDeleteDirectory(_backupDir);
            return true;
        }
    }

    /// <summary>Asks the probe up to <paramref name="attempts"/> times, <paramref name="interval"/>
    /// apart; the first healthy answer commits the trial.</summary>
    public async Task<HealthOutcome> RunHealthCheckAsync(IHealthProbe probe, int attempts, TimeSpan interval, CancellationToken ct)
    {
        for (int i = 0; i < attempts; i++)
        {
            if (i > 0)
            {
                await Task.Delay(interval, ct).ConfigureAwait(false);
            }
            if (await probe.IsHealthyAsync(ct).ConfigureAwait(false))
            {
                Commit();
                return HealthOutcome.Commit;
            }
        }
        return HealthOutcome.Uncommitted;
    }

    public JsonObject? PendingReport()
    {
        lock (_gate)
        {
            return (Load()["reports"] as JsonArray)?.FirstOrDefault()?.DeepClone() as JsonObject;
        }
    }

    public void MarkReported()
    {
        lock (_gate)
        {
            var state = Load();
            // Reports are only ever appended, so the first is the one PendingReport returned.
            if (state["reports"] is JsonArray { Count: > 0 } reports)
            {
                reports.RemoveAt(0);
                Save(state);
            }
        }
    }

    private void Commit()
    {
        lock (_gate)
        {
            var state = Load();
            if (state["trial"] is not JsonObject trial)
            {
                return;
            }
            state.Remove("trial");
            AddReport(state, "UPDATE_APPLIED",
                $"updated {UpdateFiles.Str(trial, "previous")} to {UpdateFiles.Str(trial, "version")}");
            Save(state);
            UpdateFiles.TryDeleteDirectory(_backupDir);
        }
    }

    private void AddReport(JsonObject state, string code, string message)
    {
        if (state["reports"] is not JsonArray reports)
        {
            state["reports"] = reports = new JsonArray();
        }
        reports.Add(new JsonObject
        {
            ["code"] = code,
            ["at"] = Timestamps.Format(DateTimeOffset.UtcNow),
            ["message"] = message,
        });
    }

    private static StagedUpdate? ReadStaged(JsonObject state)
    {
        JsonNode? s = state["staged"];
        string? version = UpdateFiles.Str(s, "version");
        string? path = UpdateFiles.Str(s, "path");
        return version is null || path is null
            ? null
            : new StagedUpdate(version, path, UpdateFiles.Str(s, "sha256") ?? "", UpdateFiles.Str(s, "download_url"), UpdateFiles.Str(s, "signature"));
    }

    private JsonObject Load() => UpdateFiles.ReadObject(_fs, _statePath);

    private void Save(JsonObject state) => _fs.WriteAllTextAtomic(_statePath, state.ToJsonString());

    /// <summary>The default seam: the launch file must be a managed PE whose product version is the
    /// offered one.</summary>
    private sealed class PlayerImageCheck : IStagedImageCheck
    {
        public string? RefusalFor(string filePath, string expectedVersion)
        {
            if (!File.Exists(filePath))
            {
                return WindowsPlayerImage.NotPe;
            }
            var prefix = new byte[WindowsPlayerImage.PrefixBytes];
            int n = 0;
            using (var stream = File.OpenRead(filePath))
            {
                int read;
                while (n < prefix.Length && (read = stream.Read(prefix, n, prefix.Length - n)) > 0)
                {
                    n += read;
                }
            }
            Array.Resize(ref prefix, n);
            string? productVersion;
            try
            {
                productVersion = UpdateVersion.WithoutBuildMetadata(FileVersionInfo.GetVersionInfo(filePath).ProductVersion);
            }
            catch (Exception ex) when (ex is IOException or ArgumentException)
            {
                productVersion = null;
            }
            return WindowsPlayerImage.RefusalFor(prefix, productVersion, expectedVersion);
        }

        public string? FolderRefusalFor(string extractedDir, ArchiveLayout layout, string expectedVersion) =>
            RefusalFor(Path.Combine(extractedDir, layout.MainExe), expectedVersion);
    }
}
