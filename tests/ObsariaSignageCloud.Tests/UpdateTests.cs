/*
 * Tests the player update path against a temporary folder: signed release args are downloaded from
 * an in-memory server, checked, staged, applied on the next start, trialled against a health
 * probe, and then committed or rolled back. The client library's assembly file is the image
 * offered as the new player, at that assembly's version, while the running player is 0.9.0. Each
 * test has its own root folder, Ed25519 seed and RevocationStore; the store guards applying and
 * feeds refusals to the handler. Tests build a new UpdateApplier for each step so that it reads
 * state left in the work folder, as a restarted player would.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Obsaria.Signage.Cloud.ClientCore;
using Obsaria.Signage.Cloud.Protocol;
using Xunit;

namespace Obsaria.Signage.Cloud.Tests;

public sealed class UpdateTests : IDisposable
{
    private const string Running = "0.9.0";

    // The client library stands in for the player image: a managed PE whose product version
    // (less the SDK's "+commit") is the offered release version.
    private static readonly string ImagePath = typeof(UpdateApplier).Assembly.Location;
    private static readonly string NewVersion = UpdateVersion.FromAssembly(typeof(UpdateApplier).Assembly);

    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder tree.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "updates-" + Guid.NewGuid().ToString("N"));
    private readonly byte[] _seed = Ed25519Crypto.NewSeed();
    /// <summary>
    /// Maps URL to bytes; Release fills it and Served answers from it.
    /// </summary>
    private readonly Dictionary<string, byte[]> _served = new();
    private readonly PhysicalUpdateFileSystem _fs = new();
    private readonly RevocationStore _revocations;

    public UpdateTests()
    {
        Directory.CreateDirectory(Install);
        File.WriteAllText(Exe, "old player");
        // Revocation notices are checked with the same key that verifies releases.
        _revocations = new RevocationStore(_fs, Key, Path.Combine(Work, "revocation.json"));
    }

    private string Key => Ed25519Crypto.PublicKeyBase64Url(_seed);
    private string Install => Path.Combine(_root, "install");
    private string Exe => Path.Combine(Install, "Player.exe");
    private string Work => Path.Combine(_root, "work");
    private string UpdatesDir => Path.Combine(_root, "updates");

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task Stage_apply_trial_and_commit()
    {
        await StageAndApply();
        var trial = Applier(NewVersion);
        Assert.Equal(StartupAction.BeginTrial, trial.OnStartup());
        // A probe that is always healthy commits the trial, after which one UPDATE_APPLIED report
        // stays pending until marked.
        Assert.Equal(HealthOutcome.Commit, await trial.RunHealthCheckAsync(new Probe(true), 3, TimeSpan.FromMilliseconds(1), default));
        Assert.Equal("UPDATE_APPLIED", Code(trial.PendingReport()));
        trial.MarkReported();
        Assert.Null(trial.PendingReport());
        // After the commit, a new applier at the new version has nothing to do on startup.
        Assert.Equal(StartupAction.None, Applier(NewVersion).OnStartup());
    }

    [Fact]
    public async Task A_trial_that_never_became_healthy_rolls_back_at_the_next_start()
    {
        await StageAndApply();
        var trial = Applier(NewVersion);
        Assert.Equal(StartupAction.BeginTrial, trial.OnStartup());
        // An unhealthy trial is left uncommitted rather than rolled back at once; the next start
        // decides.
        Assert.Equal(HealthOutcome.Uncommitted, await trial.RunHealthCheckAsync(new Probe(false), 2, TimeSpan.FromMilliseconds(1), default));

        var next = Applier(NewVersion);
        Assert.Equal(StartupAction.ApplyRollback, next.OnStartup());
        Assert.True(next.Rollback("previous_start_never_became_healthy"));
        Assert.Equal("old player", File.ReadAllText(Exe));
        Assert.Equal("UPDATE_ROLLED_BACK", Code(next.PendingReport()));
        // After the rollback, an applier at the old version finds nothing pending.
        Assert.Equal(StartupAction.None, Applier(Running).OnStartup());
    }

    [Theory]
    [InlineData("signature", "signature_invalid")]
    [InlineData("sha256", "sha256_mismatch")]
    [InlineData("revoked", "release_revoked")]
    [InlineData("oversize", "download_too_large")]
    [InlineData("not_image", "image_not_pe")]
    public async Task Refused_updates_are_not_staged(string fault, string reason)
    {
        byte[] image = File.ReadAllBytes(ImagePath);
        // Each fault breaks one thing (a foreign signing seed, a wrong digest, or a payload that
        // is not a PE image); the revoked and oversize cases use a valid release.
        JsonObject args = fault switch
        {
            "signature" => Release(image, "Player.exe", signer: Ed25519Crypto.NewSeed()),
            "sha256" => Release(image, "Player.exe", sha256: new string('0', 64)),
            "not_image" => Release(Encoding.UTF8.GetBytes("not a player"), "Player.exe"),
            _ => Release(image, "Player.exe"),
        };
        if (fault == "revoked")
        {
            // A minimum of 0.0.0 passes every version, but NewVersion is on the withdrawn list.
            Carry(args, new RevocationNotice(1, "0.0.0", new[] { NewVersion }));
        }
        var applier = Applier(Running);
        // The oversize case caps downloads at 1000 bytes; otherwise the cap is 1 << 26, which is
        // 64 MiB.
        var outcome = await Handler(applier, maxBytes: fault == "oversize" ? 1000 : 1 << 26).RunAsync(args, default);
        Assert.Equal((CommandResult.FailedStatus, reason, false),
            (outcome.Result.Status, outcome.Result.Result["reason"]?.GetValue<string>(), outcome.RelaunchRequired));
        // Nothing was staged, so startup has no action to take.
        Assert.Equal(StartupAction.None, applier.OnStartup());
    }

    [Fact]
    public async Task A_handoff_writes_a_request_the_updater_can_read()
    {
        // A read-only install folder: Program.cs stages under the updater's folder then.
        var applier = Applier(Running, Path.Combine(UpdatesDir, "staging"));
        var outcome = await Handler(applier, writable: false).RunAsync(Release(Zip(File.ReadAllBytes(ImagePath))), default);
        Assert.Equal((CommandResult.DoneStatus, false), (outcome.Result.Status, outcome.RelaunchRequired));

        var request = JsonNode.Parse(File.ReadAllText(Path.Combine(UpdatesDir, "pending-request.json")))!.AsObject();
        string S(string name) => request[name]!.GetValue<string>();
        // The request keeps the signed manifest fields, so it verifies again with the same key,
        // and staged_path plus main_exe point at the extracted image.
        Assert.True(ReleaseManifest.Verify(Key, S("version"), S("download_url"), S("sha256"), S("signature")));
        Assert.Equal(File.ReadAllBytes(ImagePath), File.ReadAllBytes(Path.Combine(S("staged_path"), S("main_exe"))));
        Assert.Equal(StartupAction.None, applier.OnStartup());
    }

    [Fact]
    public void The_outcome_reader_reports_each_updater_outcome_once()
    {
        string state = Path.Combine(_root, "updater", "update-state.json");
        string ack = Path.Combine(Work, "updater-outcome-ack");
        // The outcomes are stored out of order; seq 1 is reported first and seq 2 after its
        // acknowledgement, even by a new reader, so progress survives in the ack file.
        _fs.WriteAllTextAtomic(state, "{\"outcomes\":[{\"seq\":2,\"version\":\"1.2.0\",\"outcome\":\"rolled_back\"},"
            + "{\"seq\":1,\"version\":\"1.1.0\",\"outcome\":\"applied\"}]}");
        var reader = new UpdaterOutcomeReader(_fs, state, ack);
        Assert.Contains("applied 1.1.0", Message(reader.PendingReport()));
        reader.MarkReported();

        var restarted = new UpdaterOutcomeReader(_fs, state, ack);
        Assert.Contains("rolled_back 1.2.0", Message(restarted.PendingReport()));
        restarted.MarkReported();
        // With both outcomes acknowledged, a new reader has nothing pending.
        Assert.Null(new UpdaterOutcomeReader(_fs, state, ack).PendingReport());
    }

    [Fact]
    public async Task The_revocation_report_is_offered_while_the_running_version_is_revoked()
    {
        var applier = Applier(Running);
        // Reports from the applier and from the revocation state come through one composite.
        var reports = new CompositeUpdateReporting(new IUpdateReporting[] { applier, new RevocationReporting(_revocations, Running) });
        Assert.Null(reports.PendingReport());

        var args = Release(Zip(File.ReadAllBytes(ImagePath)));
        // A minimum of NewVersion revokes the running 0.9.0; the notice rides along with the
        // update args.
        Carry(args, new RevocationNotice(1, NewVersion, Array.Empty<string>()));
        Assert.Equal(CommandResult.DoneStatus, (await Handler(applier).RunAsync(args, default)).Result.Status);
        // Marking the report does not clear it; it comes back on each poll while the running
        // version stays revoked.
        for (int i = 0; i < 2; i++)
        {
            Assert.Equal(RevocationReporting.ReportCode, Code(reports.PendingReport()));
            reports.MarkReported();
        }
    }

    private async Task StageAndApply()
    {
        // A writable install stages and asks for a relaunch; the next applier applies the staged
        // image, and the exe bytes equal that image.
        var outcome = await Handler(Applier(Running)).RunAsync(Release(Zip(File.ReadAllBytes(ImagePath))), default);
        Assert.Equal((CommandResult.DoneStatus, true), (outcome.Result.Status, outcome.RelaunchRequired));
        var relaunched = Applier(Running);
        Assert.Equal(StartupAction.Apply, relaunched.OnStartup());
        Assert.True(relaunched.ApplyStaged().Applied);
        Assert.Equal(File.ReadAllBytes(ImagePath), File.ReadAllBytes(Exe));
    }

    private UpdateApplier Applier(string version, string? stagingDir = null) =>
        new(_fs, Work, Exe, version, null, stagingDir) { ApplyGuard = _revocations.RefusalFor };

    /// <summary>
    /// Download, signature and revocation checks run through UpdateStaging; UpdateHandoff is used
    /// when writable returns false.
    /// </summary>
    private UpdateCommandHandler Handler(UpdateApplier applier, bool writable = true, long maxBytes = 1 << 26) =>
        new(new UpdateStaging(new HttpUpdateDownloader(new HttpClient(new Served(_served)), maxBytes), Key, applier, _fs, _revocations),
            applier, null, new UpdateHandoff(_fs, UpdatesDir, Path.Combine(UpdatesDir, "pending-request.json"), null, _revocations),
            () => writable);

    /// <summary>Serves the payload and returns the update command's args for it.</summary>
    private JsonObject Release(byte[] payload, string name = "player.zip", byte[]? signer = null, string? sha256 = null)
    {
        string url = "http://127.0.0.1/stub/files/" + name;
        _served[url] = payload;
        // The digest defaults to the payload's lower-case hex SHA-256, and the signature covers
        // whatever digest is given, so a wrong sha256 argument is still validly signed.
        sha256 ??= Convert.ToHexStringLower(SHA256.HashData(payload));
        return new JsonObject
        {
            ["version"] = NewVersion,
            ["download_url"] = url,
            ["sha256"] = sha256,
            ["signature"] = Base64Url.Encode(Ed25519Crypto.Sign(signer ?? _seed, ReleaseManifest.SigningInput(NewVersion, url, sha256))),
        };
    }

    private void Carry(JsonObject args, RevocationNotice notice)
    {
        // Signed with the release seed, so the notice passes the store's key check.
        var (revocation, signature) = notice.Sign(_seed);
        args[RevocationNotice.ArgRevocation] = revocation;
        args[RevocationNotice.ArgSignature] = signature;
    }

    private static byte[] Zip(byte[] exe)
    {
        using var buffer = new MemoryStream();
        // The archive is disposed before ToArray, since ZipArchive writes its central directory on
        // dispose.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        using (var entry = zip.CreateEntry(ArchiveLayout.Player.MainExe).Open())
        {
            entry.Write(exe, 0, exe.Length);
        }
        return buffer.ToArray();
    }

    private static string? Code(JsonObject? report) => report?["code"]?.GetValue<string>();

    private static string Message(JsonObject? report) => report?["message"]?.GetValue<string>() ?? "";

    private sealed class Served(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        /// <summary>
        /// Matches by the exact URL string; any other URL gets 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(files.TryGetValue(request.RequestUri!.ToString(), out var bytes)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    private sealed class Probe(bool healthy) : IHealthProbe
    {
        public Task<bool> IsHealthyAsync(CancellationToken ct) => Task.FromResult(healthy);
    }
}
