using System.Text.Json.Nodes;
using Obsaria.Signage.Cloud.ClientCore.Repositories;
using Obsaria.Signage.Cloud.ClientCore.Services;
using Obsaria.Signage.Cloud.Protocol;

namespace Obsaria.Signage.Cloud.ClientCore;

/// <summary>
/// The player's connection to its cloud: the terms gate, then the identity (the
/// kept claimed record verified again, else enrolment), the kept schedule played at once, then
/// the run loop: heartbeats with commands, schedule fetches with their assets, and proof of play.
/// It runs on its own task from <see cref="Start"/> until <see cref="Dispose"/>, and tells the
/// form what to show through <see cref="State"/>, <see cref="Detail"/> and the events.
/// </summary>
public sealed class ClientEngine : IOutputProofOfPlaySink, IDisposable
{
    /// <summary>The scope of the command sequence in <see cref="SequenceGuard"/>.</summary>
    private const string CommandScope = "command";
    private const int PlaysPerBatch = 1000;
    private static readonly TimeSpan EnvelopeLifetime = TimeSpan.FromMinutes(5);
    private static readonly ISet<string> DefaultMinors = new HashSet<string>(StringComparer.Ordinal) { "1.0", ScheduleDocument.Minor11 };

    private readonly ClientEngineOptions _options;
    private readonly TimeProvider _clock;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private readonly CloudClient _cloud;
    private readonly IdentityRepository _identity;
    private readonly ScheduleRepository _schedules;
    private readonly PlayRepository _playStore;
    private readonly AssetCache _cache;
    private readonly SequenceGuard _sequence = new();
    private readonly List<OutputPlay> _plays;
    private readonly List<(string CommandId, CommandResult Result)> _results = new();
    private Task? _run;
    private int _failures;

    public ClientEngine(ClientEngineOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _clock = options.Clock ?? TimeProvider.System;
        _cloud = new CloudClient(options.ServerUrl, options.HttpHandler, _clock);
        _identity = new IdentityRepository(options.StateDir);
        _schedules = new ScheduleRepository(options.StateDir);
        _playStore = new PlayRepository(options.StateDir);
        _cache = new AssetCache(options.CacheDir);
        _plays = _playStore.Load();
    }

    public EngineState State { get; private set; } = EngineState.Starting;

    /// <summary>What the form shows under the state: an <see cref="ErrorCodes"/> display text while
    /// offline, else null.</summary>
    public string? Detail { get; private set; }

    /// <summary>The address the operator opens to claim this screen, while enrolling.</summary>
    public string? EnrollUrl { get; private set; }

    /// <summary>The code the operator types to claim this screen, while enrolling.</summary>
    public string? EnrollCode { get; private set; }

    /// <summary>The terms were accepted but the acceptance could not be kept: the form shows
    /// <see cref="TermsOfUse.SaveFailedMessage"/>.</summary>
    public bool TermsNotSaved { get; private set; }

    /// <summary>The schedule playing now (the kept one until the cloud answers), or null.</summary>
    public ScheduleSnapshot? Schedule { get; private set; }

    /// <summary>Raised on an engine thread on every change of state, detail, enrolment or
    /// <see cref="TermsNotSaved"/>.</summary>
    public event Action? StateChanged;

    /// <summary>Raised on an engine thread with each schedule to play.</summary>
    public event Action<ScheduleSnapshot>? ScheduleChanged;

    /// <summary>Raised on an engine thread with each verified command; its result goes back
    /// through <see cref="CompleteCommand"/>.</summary>
    public event Action<EngineCommand>? CommandReceived;

    /// <summary>Raised for each heartbeat the cloud accepts.</summary>
    public event Action? HeartbeatAccepted;

    /// <summary>Starts the engine's task; a second call does nothing.</summary>
    public void Start()
    {
        lock (_gate)
        {
            _run ??= Task.Run(() => RunAsync(_stop.Token));
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            SetState(EngineState.AwaitingTerms);
            var outcome = await TermsGate.EnsureAcceptedAsync(new TermsAcceptanceStore(_options.StateDir),
                _options.TermsPrompt, _clock.GetUtcNow, _options.ClientVersion, ct).ConfigureAwait(false);
            if (outcome == TermsOutcome.Declined)
            {
                SetState(EngineState.TermsDeclined);
                return;
            }
            if (outcome == TermsOutcome.AcceptedNotSaved)
            {
                TermsNotSaved = true;
                Raise(StateChanged);
            }

            SetState(EngineState.Connecting);
            Directory.CreateDirectory(_options.StateDir);
            byte[] seed = new DeviceKeyRepository(_options.StateDir).LoadOrCreate();
            var identity = VerifyKeptIdentity() ?? await EnrollAsync(seed, ct).ConfigureAwait(false);
            var signer = DeviceKeyRepository.Signer(identity.DeviceKeyId, seed);
            _cloud.Authenticate(identity.ApiBaseUrl, signer);
            PlayKeptSchedule(identity.Keyset);
            await RunLoopAsync(identity, signer, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _options.Warn("engine stopped: " + ex);
            SetState(EngineState.Offline, ErrorCodes.Describe("E-CLIENT").Display);
        }
    }

    /// <summary>The kept claimed record, verified again against the trust anchor with its own
    /// nonce; null (enrol again) when there is none or it no longer verifies.</summary>
    private ClaimedIdentity? VerifyKeptIdentity()
    {
        var kept = _identity.Load();
        if (kept is null) return null;
        try
        {
            return EnrollBinding.VerifyClaimed(kept.Claimed, LoadAnchor(), kept.EnrollNonce);
        }
        catch (ProtocolException ex)
        {
            _options.Warn("engine: the kept identity is refused (" + ex.Message + "); enrolling again");
            return null;
        }
    }

    /// <summary>The trust anchor file (--anchor); an unreadable one is a protocol failure.</summary>
    private TrustAnchor LoadAnchor()
    {
        try
        {
            return TrustAnchor.Load(_options.TrustAnchorPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ProtocolException("trust_anchor_unreadable: " + ex.Message);
        }
    }

    /// <summary>
    /// Enrolment: a signed request with a fresh nonce, then a status poll every
    /// EnrollPollSeconds until the screen is claimed. A claim is kept only once it verifies with
    /// this enrolment's nonce; a refused claim starts a new enrolment.
    /// </summary>
    private async Task<ClaimedIdentity> EnrollAsync(byte[] seed, CancellationToken ct)
    {
        while (true)
        {
            try
            {
                var anchor = LoadAnchor();
                string nonce = Envelope.NewNonce();
                var request = new JsonObject
                {
                    ["public_key"] = Ed25519Crypto.PublicKeyBase64Url(seed),
                    ["enroll_nonce"] = nonce,
                    ["client_version"] = _options.ClientVersion,
                };
                request["signature"] = Base64Url.Encode(Ed25519Crypto.Sign(seed, Domain.Prefixed(Domain.Enroll, Jcs.CanonicalBytes(request))));
                var started = await _cloud.EnrollAsync(request, ct).ConfigureAwait(false);
                string enrollId = TrustAnchor.Str(started, "enroll_id");
                string url = TrustAnchor.Str(started, "enroll_url"), code = TrustAnchor.Str(started, "enroll_code");
                _failures = 0;
                SetState(EngineState.Enrolling, null, url, code);

                while (true)
                {
                    await DelayAsync(TimeSpan.FromSeconds(_options.EnrollPollSeconds), ct).ConfigureAwait(false);
                    JsonObject status;
                    try
                    {
                        status = await _cloud.EnrollStatusAsync(enrollId, ct).ConfigureAwait(false);
                    }
                    catch (CloudException ex) when (ex.Code == "E-NET")
                    {
                        // An unreachable cloud keeps this enrolment, so the code on screen stays valid.
                        await FailAsync(ex, ct).ConfigureAwait(false);
                        continue;
                    }
                    _failures = 0;
                    SetState(EngineState.Enrolling, null, url, code);
                    if (TrustAnchor.Str(status, "status") != "claimed") continue;
                    try
                    {
                        var identity = EnrollBinding.VerifyClaimed(status, anchor, nonce);
                        _identity.Save(status, nonce);
                        SetState(EngineState.Connecting);
                        return identity;
                    }
                    catch (ProtocolException ex)
                    {
                        _options.Warn("engine: the enrolment claim is refused (" + ex.Reason + "); enrolling again");
                        break;
                    }
                }
            }
            catch (Exception ex) when (IsFailure(ex, ct))
            {
                await FailAsync(ex, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>The verified schedule kept in the state folder, played before the cloud answers.</summary>
    private void PlayKeptSchedule(Keyset keyset)
    {
        if (_schedules.Load() is not { } kept) return;
        try
        {
            // Verified again (signature, schema) as of when it was first verified: a kept schedule
            // keeps playing offline after its envelope's lifetime ends.
            Publish(BuildSnapshot(kept.Etag, Envelope.Verify(kept.Envelope, "schedule", keyset, kept.VerifiedAt)));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _options.Warn("engine: the kept schedule is refused: " + ex.Message);
        }
    }

    /// <summary>
    /// Heartbeat every HeartbeatSeconds, schedule fetch at once, when a heartbeat names another
    /// etag and every ScheduleRefreshSeconds, proof of play every ProofOfPlayFlushSeconds. A failed
    /// call shows Offline and waits the back-off; the work still due is retried after it.
    /// </summary>
    private async Task RunLoopAsync(ClaimedIdentity identity, IKeySigner signer, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        DateTimeOffset nextSchedule = now, nextHeartbeat = now, nextFlush = now + Seconds(_options.ProofOfPlayFlushSeconds);
        bool fetchNow = true;
        while (true)
        {
            try
            {
                now = _clock.GetUtcNow();
                if (fetchNow || now >= nextSchedule)
                {
                    await FetchScheduleAsync(identity.Keyset, ct).ConfigureAwait(false);
                    fetchNow = false;
                    nextSchedule = now + Seconds(_options.ScheduleRefreshSeconds);
                }
                if (now >= nextHeartbeat)
                {
                    string? etag = await HeartbeatAsync(identity.Keyset, signer, ct).ConfigureAwait(false);
                    nextHeartbeat = now + Seconds(_options.HeartbeatSeconds);
                    fetchNow = etag is not null && etag != Schedule?.Etag;
                }
                if (now >= nextFlush)
                {
                    await FlushPlaysAsync(signer, ct).ConfigureAwait(false);
                    nextFlush = now + Seconds(_options.ProofOfPlayFlushSeconds);
                }
                _failures = 0;
                SetState(EngineState.Online);
                if (fetchNow) continue;
                var wait = Min(nextSchedule, Min(nextHeartbeat, nextFlush)) - _clock.GetUtcNow();
                if (wait > TimeSpan.Zero) await DelayAsync(wait, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsFailure(ex, ct))
            {
                await FailAsync(ex, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Fetches the schedule; a new one is verified against the claimed keyset, parsed, its assets
    /// fetched, then kept and played, and the cache pruned to it. A refused schedule is logged and
    /// the one playing stays.
    /// </summary>
    private async Task FetchScheduleAsync(Keyset keyset, CancellationToken ct)
    {
        var current = Schedule;
        var answer = await _cloud.GetScheduleAsync(current?.Etag, ct).ConfigureAwait(false);
        if (answer is null) return;
        if (answer.NotModified)
        {
            // Assets that failed before are tried again; the form replays once one arrives.
            if (current is not null && await FetchAssetsAsync(current.Entries, ct).ConfigureAwait(false)) Publish(current);
            return;
        }
        var verifiedAt = _clock.GetUtcNow();
        ScheduleSnapshot snapshot;
        try
        {
            snapshot = BuildSnapshot(answer.Etag, Envelope.Verify(answer.Envelope, "schedule", keyset, verifiedAt));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _options.Warn("engine: the schedule " + answer.Etag + " is refused (" + ex.Message + "); the current schedule stays");
            return;
        }
        await FetchAssetsAsync(snapshot.Entries, ct).ConfigureAwait(false);
        _schedules.Save(new KeptSchedule(answer.Etag, verifiedAt, answer.Envelope));
        Publish(snapshot);
        _cache.Prune(new HashSet<string>(snapshot.Entries.Where(e => e.Asset is not null).Select(e => e.Asset!.Sha256), StringComparer.Ordinal));
    }

    private ScheduleSnapshot BuildSnapshot(string etag, JsonObject body)
    {
        var parsed = ScheduleDocument.Parse(body, _options.AllowedScheduleMinors ?? DefaultMinors);
        var entries = PlaylistEntry.ParseAll(body);
        var present = new HashSet<string>(_options.Inventory.Enumerate().Select(o => o.OutputKey), StringComparer.Ordinal);
        var plans = ScheduleDocument.IntersectWithInventory(parsed, present);
        if (plans.OffCanvasOutputs.Count > 0)
            _options.Warn("engine: outputs off the group canvas are not played: " + string.Join(", ", plans.OffCanvasOutputs));
        return new ScheduleSnapshot(etag, parsed.PublishId, plans.Kept, entries, _cache);
    }

    /// <summary>Fetches the assets not yet cached, each verified by <see cref="AssetCache"/> as it
    /// arrives; one refused or missing asset is logged and leaves only its entries unplayable.
    /// Returns whether any asset was stored.</summary>
    private async Task<bool> FetchAssetsAsync(IReadOnlyList<PlaylistEntry> entries, CancellationToken ct)
    {
        bool stored = false;
        foreach (var asset in entries.Select(e => e.Asset).OfType<PlaylistAsset>().GroupBy(a => a.Sha256).Select(g => g.First()))
        {
            try
            {
                if (_cache.Has(asset.Sha256)) continue;
                await _cloud.DownloadAssetAsync(asset.Sha256,
                    (stream, budget) => _cache.StoreAsync(asset.Sha256, asset.Size, asset.Mime, stream, budget), ct).ConfigureAwait(false);
                stored = true;
            }
            catch (Exception ex) when (ex is AssetRefusedException || ex is CloudException { Code: "E-SERVER" })
            {
                _options.Warn("engine: asset " + asset.Sha256 + " not stored: " + ex.Message);
            }
        }
        return stored;
    }

    private void Publish(ScheduleSnapshot snapshot)
    {
        Schedule = snapshot;
        Raise(ScheduleChanged is { } handlers ? () => handlers(snapshot) : null);
    }

    /// <summary>Sends a heartbeat; once accepted, marks the sent report and
    /// results delivered, raises <see cref="HeartbeatAccepted"/> and takes the answer's commands.
    /// Returns the schedule etag the cloud names.</summary>
    private async Task<string?> HeartbeatAsync(Keyset keyset, IKeySigner signer, CancellationToken ct)
    {
        var inventory = _options.Inventory.Enumerate();
        var report = _options.UpdateReporting.PendingReport();
        List<(string CommandId, CommandResult Result)> results;
        lock (_gate) results = _results.ToList();
        var body = new JsonObject
        {
            ["client_version"] = _options.ClientVersion,
            ["time_zone"] = _options.TimeZone,
            ["capabilities"] = new JsonArray(OutputReports.Capabilities(_options.CanTransformCanvas).Select(c => (JsonNode?)c).ToArray()),
            ["inventory_hash"] = OutputReports.Digest(inventory),
            ["inventory"] = OutputReports.ToJsonArray(inventory),
            ["outputs"] = OutputReports.StatesToJsonArray(_options.OutputStates.Snapshot()),
            ["reports"] = report is null ? new JsonArray() : new JsonArray(report.DeepClone()),
            ["command_results"] = new JsonArray(results.Select(r => (JsonNode?)new JsonObject
            {
                ["command_id"] = r.CommandId,
                ["status"] = r.Result.Status,
                ["result"] = r.Result.Result.DeepClone(),
            }).ToArray()),
            ["publish_id"] = Schedule?.PublishId,
        };
        var answer = await _cloud.HeartbeatAsync(Envelope.Sign("heartbeat", body, signer, _clock.GetUtcNow(), EnvelopeLifetime), ct).ConfigureAwait(false);
        if (report is not null) _options.UpdateReporting.MarkReported();
        lock (_gate) _results.RemoveRange(0, results.Count);
        SetState(EngineState.Online);
        Raise(HeartbeatAccepted);
        if (answer["commands"] is JsonArray commands) TakeCommands(commands, keyset);
        return answer["schedule_etag"] is JsonValue v && v.TryGetValue<string>(out var etag) ? etag : null;
    }

    /// <summary>Verifies each command and runs its seq through the <see cref="SequenceGuard"/>: a
    /// new one goes to the form, a repeated one is ignored, a lower one is refused and reported failed.</summary>
    private void TakeCommands(JsonArray commands, Keyset keyset)
    {
        foreach (var node in commands)
        {
            JsonObject body;
            SequenceGuard.Outcome outcome;
            try
            {
                body = Envelope.Verify(Jcs.CanonicalBytes(node), "command", keyset, _clock.GetUtcNow());
                outcome = _sequence.Offer(CommandScope, StrictJson.Int64(body, "seq"));
            }
            catch (ProtocolException ex)
            {
                _options.Warn("engine: a command is refused (" + ex.Reason + ")");
                continue;
            }
            string id = TrustAnchor.Str(body, "command_id");
            if (outcome == SequenceGuard.Outcome.RollbackRejected)
            {
                _options.Warn("engine: command " + id + " is refused: its seq is below " + _sequence.HighWater(CommandScope));
                CompleteCommand(id, CommandResult.Failed("seq_rollback"));
            }
            else if (outcome == SequenceGuard.Outcome.Accepted)
            {
                var command = new EngineCommand(id, TrustAnchor.Str(body, "name"), (JsonObject)(body["args"] ?? new JsonObject()).DeepClone());
                Raise(CommandReceived is { } handlers ? () => handlers(command) : null);
            }
        }
    }

    /// <summary>A command's result, sent with the next heartbeat.</summary>
    public void CompleteCommand(string commandId, CommandResult result)
    {
        lock (_gate) _results.Add((commandId, result));
    }

    /// <summary>Takes a play from the output windows; it is kept in the state folder until the
    /// cloud accepts it.</summary>
    public void RecordPlay(OutputPlay play)
    {
        lock (_plays)
        {
            _plays.Add(play);
            try
            {
                _playStore.Append(play);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _options.Warn("engine: a play could not be kept on disk: " + ex.Message);
            }
        }
    }

    /// <summary>Sends the pending plays as proof_of_play_batch envelopes; they stay pending until accepted.</summary>
    private async Task FlushPlaysAsync(IKeySigner signer, CancellationToken ct)
    {
        while (true)
        {
            List<OutputPlay> batch;
            lock (_plays) batch = _plays.Take(PlaysPerBatch).ToList();
            if (batch.Count == 0) return;
            var body = new JsonObject { ["plays"] = new JsonArray(batch.Select(p => (JsonNode?)PlayRepository.ToJson(p)).ToArray()) };
            await _cloud.ProofOfPlayAsync(Envelope.Sign("proof_of_play_batch", body, signer, _clock.GetUtcNow(), EnvelopeLifetime), ct).ConfigureAwait(false);
            lock (_plays)
            {
                // Plays are only ever appended meanwhile, so the batch is still at the front.
                _plays.RemoveRange(0, batch.Count);
                _playStore.Replace(_plays);
            }
        }
    }

    private static TimeSpan Seconds(int seconds) => TimeSpan.FromSeconds(Math.Max(1, seconds));

    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;

    /// <summary>A failure the engine shows and retries after a back-off: anything but its own stop,
    /// so that no single failed call ends the client.</summary>
    private static bool IsFailure(Exception ex, CancellationToken ct) =>
        !(ex is OperationCanceledException && ct.IsCancellationRequested);

    /// <summary>Shows the failure as Offline with its error code, then waits the back-off: 1 s,
    /// doubling with each failure in a row, at most MaxBackoffSeconds.</summary>
    private async Task FailAsync(Exception ex, CancellationToken ct)
    {
        string code = ex switch
        {
            CloudException c => c.Code,
            ProtocolException => "E-PROTOCOL",
            HttpRequestException or IOException or OperationCanceledException => "E-NET",
            _ => "E-CLIENT",
        };
        _options.Warn("engine: " + code + " " + ex.Message);
        SetState(EngineState.Offline, ErrorCodes.Describe(code).Display);
        int seconds = Math.Min(Math.Max(1, _options.MaxBackoffSeconds), 1 << Math.Min(_failures++, 20));
        await DelayAsync(TimeSpan.FromSeconds(seconds), ct).ConfigureAwait(false);
    }

    private Task DelayAsync(TimeSpan delay, CancellationToken ct) =>
#if NETFRAMEWORK
        _clock.Delay(delay, ct);
#else
        Task.Delay(delay, _clock, ct);
#endif

    private void SetState(EngineState state, string? detail = null, string? enrollUrl = null, string? enrollCode = null)
    {
        lock (_gate)
        {
            if (State == state && Detail == detail && EnrollUrl == enrollUrl && EnrollCode == enrollCode) return;
            State = state;
            Detail = detail;
            EnrollUrl = enrollUrl;
            EnrollCode = enrollCode;
        }
        Raise(StateChanged);
    }

    /// <summary>Raises an event; a throwing handler is logged and does not stop the engine.</summary>
    private void Raise(Action? handlers)
    {
        try
        {
            handlers?.Invoke();
        }
        catch (Exception ex)
        {
            _options.Warn("engine: an event handler failed: " + ex);
        }
    }

    /// <summary>Stops the engine: every wait ends at once; gives the task a moment to finish.</summary>
    public void Dispose()
    {
        Task? run;
        lock (_gate)
        {
            if (_stop.IsCancellationRequested) return;
            _stop.Cancel();
            run = _run;
        }
        try
        {
            run?.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
            // The task logs its own failures.
        }
        _cloud.Dispose();
    }
}
