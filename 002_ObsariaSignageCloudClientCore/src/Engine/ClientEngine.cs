using System.Text.Json.Nodes;
using Obsaria.Signage.Cloud.ClientCore.Repositories;
using Obsaria.Signage.Cloud.ClientCore.Services;
using Obsaria.Signage.Cloud.Protocol;

namespace Obsaria.Signage.Cloud.ClientCore;

/// <summary>
/// The player's connection to its cloud (PLAN section 4): the terms gate, then the identity (the
/// kept claimed record verified again, else enrolment). It runs on its own task from
/// <see cref="Start"/> until <see cref="Dispose"/>, and tells the form what to show through
/// <see cref="State"/>, <see cref="Detail"/> and <see cref="StateChanged"/>.
/// </summary>
public sealed class ClientEngine : IDisposable
{
    private readonly ClientEngineOptions _options;
    private readonly TimeProvider _clock;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private readonly CloudClient _cloud;
    private readonly IdentityRepository _identity;
    private Task? _run;
    private int _failures;

    public ClientEngine(ClientEngineOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _clock = options.Clock ?? TimeProvider.System;
        _cloud = new CloudClient(options.ServerUrl, options.HttpHandler);
        _identity = new IdentityRepository(options.StateDir);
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

    /// <summary>Raised on an engine thread on every change of state, detail, enrolment or
    /// <see cref="TermsNotSaved"/>.</summary>
    public event Action? StateChanged;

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
            _options.Warn("engine: identity " + identity.DeviceKeyId + " verified");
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
            return EnrollBinding.VerifyClaimed(kept.Claimed, TrustAnchor.Load(_options.TrustAnchorPath), kept.EnrollNonce);
        }
        catch (Exception ex) when (ex is ProtocolException or IOException or UnauthorizedAccessException)
        {
            _options.Warn("engine: the kept identity is refused (" + ex.Message + "); enrolling again");
            return null;
        }
    }

    /// <summary>
    /// Enrolment (PLAN section 3): a signed request with a fresh nonce, then a status poll every
    /// EnrollPollSeconds until the screen is claimed. A claim is kept only once it verifies with
    /// this enrolment's nonce; a refused claim starts a new enrolment.
    /// </summary>
    private async Task<ClaimedIdentity> EnrollAsync(byte[] seed, CancellationToken ct)
    {
        while (true)
        {
            try
            {
                var anchor = TrustAnchor.Load(_options.TrustAnchorPath);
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

    /// <summary>A failure the engine retries after a back-off (anything but its own stop).</summary>
    private static bool IsFailure(Exception ex, CancellationToken ct) =>
        ex is CloudException or ProtocolException or IOException or UnauthorizedAccessException
        || (ex is OperationCanceledException && !ct.IsCancellationRequested);

    /// <summary>Shows the failure as Offline with its error code, then waits the back-off: 1 s,
    /// doubling with each failure in a row, at most MaxBackoffSeconds.</summary>
    private async Task FailAsync(Exception ex, CancellationToken ct)
    {
        string code = ex switch
        {
            CloudException c => c.Code,
            ProtocolException => "E-PROTOCOL",
            _ => "E-NET",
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
