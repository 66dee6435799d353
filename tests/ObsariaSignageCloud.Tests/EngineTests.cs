/*
 * Runs ClientEngine end to end against the StandIn class fixture. All tests in this class share
 * that fixture, which builds engines over a state folder, a Probe, an optional Wire and an
 * optional terms callback. Tests drive it through /stub/ endpoints to claim enrolment codes,
 * publish schedules, queue commands and forget players, and read back what players sent from
 * /stub/log. As used here, Wire counts sent requests, records responses seen, drops requests by
 * predicate and rewrites response text; Probe collects warnings. StandIn.Until polls a condition.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Obsaria.Signage.Cloud.ClientCore;
using Obsaria.Signage.Cloud.ClientCore.Repositories;
using Obsaria.Signage.Cloud.Protocol;
using Xunit;

namespace Obsaria.Signage.Cloud.Tests;

/// <summary>
/// The fixture is shared by all tests in the class, so each test works in its own folder from
/// StandIn.NewDir to keep identities and kept files apart.
/// </summary>
public class EngineTests(StandIn cloud) : IClassFixture<StandIn>
{
    /// <summary>
    /// The display text of the E-NET error. An engine whose requests are all dropped shows this as
    /// its Detail.
    /// </summary>
    private static readonly string NetDown = ErrorCodes.Describe("E-NET").Display;

    [Fact]
    public async Task Enrols_pending_then_claimed_and_keeps_the_identity_for_the_next_start()
    {
        // kept is where the engine stores its identity once it is claimed.
        string state = StandIn.NewDir(), kept = Path.Combine(state, IdentityRepository.FileName);
        using (var engine = cloud.Engine(state, new Probe()))
        {
            engine.Start();
            await StandIn.Until(() => engine.State == EngineState.Enrolling);
            Assert.StartsWith(cloud.Url, engine.EnrollUrl);
            // With no claim for 1.5 s, the engine stays Enrolling and writes no identity.
            await Task.Delay(1500);
            Assert.Equal(EngineState.Enrolling, engine.State);
            Assert.False(File.Exists(kept));
            // Claiming the shown code on the fixture moves the engine Online, and only after that
            // is the identity file present.
            await cloud.Call(HttpMethod.Post, "/stub/claim/" + engine.EnrollCode);
            await StandIn.Until(() => engine.State == EngineState.Online);
            Assert.True(File.Exists(kept));
        }

        var seen = new ConcurrentQueue<EngineState>();
        // Same state folder. The terms callback throws if it is consulted, so the acceptance
        // already on disk has to be reused.
        using var again = cloud.Engine(state, new Probe(), terms: _ => throw new InvalidOperationException("asked again"));
        // Subscribed before Start so that every transition is seen. A concurrent queue is used
        // because the handler may run off the test thread.
        again.StateChanged += () => seen.Enqueue(again.State);
        again.Start();
        await StandIn.Until(() => again.State == EngineState.Online);
        // Reusing the kept identity means the engine never passes through Enrolling.
        Assert.DoesNotContain(EngineState.Enrolling, seen);
    }

    [Theory]
    [InlineData("nonce")]
    [InlineData("key")]
    public async Task A_bad_claim_is_refused_not_kept_and_enrolment_starts_over(string bad)
    {
        string state = StandIn.NewDir();
        var probe = new Probe();
        using var engine = cloud.Engine(state, probe);
        engine.Start();
        await StandIn.Until(() => engine.EnrollCode is not null);
        string code = engine.EnrollCode!;
        // The bad query makes the fixture's claim faulty in the named part.
        await cloud.Call(HttpMethod.Post, $"/stub/claim/{code}?bad={bad}");
        // A new code, different from the first, shows that enrolment restarted. The warning and
        // the absent identity file show that the claim was dropped, not kept.
        await StandIn.Until(() => engine.EnrollCode is { } next && next != code);
        Assert.Contains(probe.Warnings, w => w.Contains("claim is refused"));
        Assert.False(File.Exists(Path.Combine(state, IdentityRepository.FileName)));
    }

    [Fact]
    public async Task A_declined_terms_prompt_sends_nothing()
    {
        var wire = new Wire();
        // The terms callback answers false.
        using var engine = cloud.Engine(StandIn.NewDir(), new Probe(), wire, _ => Task.FromResult(false));
        engine.Start();
        await StandIn.Until(() => engine.State == EngineState.TermsDeclined);
        // A short wait gives any stray request time to go out before Sent is checked.
        await Task.Delay(300);
        Assert.Equal(0, wire.Sent);
    }

    [Fact]
    public async Task A_schedule_plays_with_its_assets_survives_304_and_tampering_and_plays_offline_at_the_next_start()
    {
        // Sixteen random bytes from a GUID give content whose hash no other test shares.
        var asset = Guid.NewGuid().ToByteArray();
        Directory.CreateDirectory(Path.Combine(cloud.Data, "assets"));
        // The fixture serves assets from its data folder. The schedule names this one by hash and
        // size.
        File.WriteAllBytes(Path.Combine(cloud.Data, "assets", "a.png"), asset);
        string sha = Hex(asset), state = StandIn.NewDir();
        await cloud.Call(HttpMethod.Put, "/stub/schedule", Schedule("pub-1", sha, asset.Length));
        var probe = new Probe();
        var wire = new Wire();
        var (engine, _) = await Claimed(state, probe, wire);
        ScheduleSnapshot? first = null;
        using (engine)
        {
            // first is assigned inside the condition, so it holds the snapshot that satisfied it.
            await StandIn.Until(() => (first = engine.Schedule)?.PublishId == "pub-1");
            // Only ordinal:0 gets a plan; the body's edid:elsewhere output is not in the engine's
            // inventory.
            Assert.Equal("ordinal:0", Assert.Single(first!.RenderPlans).OutputKey);
            var image = first.PlayableEntries().Single(e => e.Kind == "image");
            // The image entry resolves to a local file whose bytes hash to the schedule's sha256.
            Assert.Equal(sha, Hex(File.ReadAllBytes(image.Asset!.LocalPath!)));
            // Both the image entry and the web entry are playable.
            Assert.Equal(2, first.PlayableEntries().Count);

            await StandIn.Until(() => wire.Seen.Contains("GET /api/player/schedule 304"));
            // After a 304 for the schedule, the engine keeps the very same snapshot object rather
            // than a rebuilt copy.
            Assert.Same(first, engine.Schedule);

            // Rewrite edits the text of every /schedule response, so pub-2's body arrives altered.
            wire.Rewrite = (path, text) => path.EndsWith("/schedule") ? text.Replace("pub-2", "pub-X") : text;
            await cloud.Call(HttpMethod.Put, "/stub/schedule", Schedule("pub-2", sha, asset.Length));
            await StandIn.Until(() => probe.Warnings.Any(w => w.Contains("schedule") && w.Contains("is refused")));
            // The altered schedule is refused with a warning, and the pub-1 snapshot stays.
            Assert.Same(first, engine.Schedule);
        }

        // A new engine on the same state, with every request dropped, still loads the kept
        // schedule with the same Etag and entries, while Detail reports the network down.
        using var offline = cloud.Engine(state, probe, new Wire { Drop = _ => true });
        offline.Start();
        await StandIn.Until(() => offline.Schedule is not null && offline.Detail == NetDown);
        Assert.Equal(first.Etag, offline.Schedule!.Etag);
        Assert.Equal(2, offline.Schedule.PlayableEntries().Count);
    }

    [Fact]
    public async Task A_heartbeat_carries_inventory_digest_states_and_reports_and_raises_HeartbeatAccepted()
    {
        var probe = new Probe();
        int accepted = 0;
        // The handler is attached through before, ahead of Start, so the first accepted heartbeat
        // is counted.
        var (engine, player) = await Claimed(StandIn.NewDir(), probe, before: e => e.HeartbeatAccepted += () => Interlocked.Increment(ref accepted));
        using (engine)
        {
            // Waits for an accepted heartbeat and for the probe's Marked flag.
            await StandIn.Until(() => accepted > 0 && probe.Marked);
        }
        // The engine has been disposed; the first logged heartbeat body is examined.
        var beat = (await Log("heartbeats", player))[0]!;
        // inventory_hash equals Digest over SingleOutputInventory, the single ordinal output this
        // engine reports.
        Assert.Equal(OutputReports.Digest(new SingleOutputInventory().Enumerate()), (string?)beat["inventory_hash"]);
        Assert.Equal("playing", (string?)beat["outputs"]![0]!["state"]);
        Assert.Equal("committed", (string?)beat["reports"]![0]!["outcome"]);
        Assert.Equal("Europe/Berlin", (string?)beat["time_zone"]);
    }

    [Fact]
    public async Task A_command_with_a_lower_seq_is_refused_and_an_equal_one_ignored()
    {
        var received = new ConcurrentQueue<string>();
        ClientEngine? live = null;
        // The handler records each delivered command and completes it at once with a done result.
        var (engine, player) = await Claimed(StandIn.NewDir(), new Probe(), before: e => e.CommandReceived += c =>
        {
            received.Enqueue(c.CommandId);
            // The using below assigns live before any command is queued, so live is set by the
            // time the handler runs.
            live!.CompleteCommand(c.CommandId, CommandResult.Done(new JsonObject { ["shown"] = true }));
        });
        using (live = engine)
        {
            // c5 is sent twice with seq 5, then c3 with seq 3, lower than a seq already seen.
            foreach (var (id, seq) in new[] { ("c5", 5), ("c5", 5), ("c3", 3) })
            {
                await cloud.Call(HttpMethod.Post, "/stub/commands", new JsonObject
                {
                    ["schema_version"] = "1.1", ["command_id"] = id, ["seq"] = seq, ["name"] = "output_test_pattern",
                    ["args"] = new JsonObject { ["duration_s"] = 5, ["outputs"] = new JsonArray() },
                });
            }
            // Two results in total, one for c5 and one for c3; the repeated c5 produces none.
            await StandIn.Until(() => Log("command_results", player).Result.Count == 2);
        }
        var results = (await Log("command_results", player)).ToDictionary(r => (string)r!["command_id"]!, r => (string?)r!["status"]);
        // Only the first c5 reaches the handler. c3 is reported failed without reaching it, and
        // the duplicate is dropped without a result.
        Assert.Equal(new[] { "c5" }, received);
        Assert.Equal("done", results["c5"]);
        Assert.Equal("failed", results["c3"]);
    }

    [Fact]
    public async Task Plays_are_kept_while_unsent_and_flushed_later()
    {
        string state = StandIn.NewDir(), pending = Path.Combine(state, PlayRepository.FileName);
        var probe = new Probe();
        // Only proof-of-play posts are dropped.
        var (engine, player) = await Claimed(state, probe, new Wire { Drop = r => r.RequestUri!.AbsolutePath.EndsWith("/proof-of-play") });
        using (engine)
        {
            // A 5000 ms play of entry e1 on output ordinal:0.
            engine.RecordPlay(new OutputPlay("ordinal:0", "cmp_1", "e1", "z1", DateTimeOffset.UtcNow, 5000));
            // A failed proof-of-play send is enough to put the engine Offline with the network
            // detail.
            await StandIn.Until(() => engine.State == EngineState.Offline && engine.Detail == NetDown);
            // The unsent play is kept in the pending file in the state folder.
            Assert.Contains("\"e1\"", File.ReadAllText(pending));
        }

        // A new engine on the same state, without dropping, sends the kept play and then deletes
        // the pending file.
        using var again = cloud.Engine(state, probe);
        again.Start();
        await StandIn.Until(() => Log("plays", player).Result.Any(p => (string?)p!["entry_id"] == "e1"));
        await StandIn.Until(() => !File.Exists(pending));
    }

    [Fact]
    public async Task A_forgotten_screen_shows_the_E_AUTH_notice()
    {
        var (engine, player) = await Claimed(StandIn.NewDir(), new Probe());
        using (engine)
        {
            await cloud.Call(HttpMethod.Post, "/stub/forget/" + player);
            // After the fixture forgets the player, AuthRefusalNotice.Applies becomes true for the
            // engine's state and detail.
            await StandIn.Until(() => AuthRefusalNotice.Applies(engine.State, engine.Detail));
        }
    }

    /// <summary>
    /// Starts an engine, claims its first code and waits until it is Online. before runs ahead of
    /// Start so handlers see the earliest events. Returns the engine undisposed, for the caller to
    /// dispose, together with the player_id from the claim response.
    /// </summary>
    private async Task<(ClientEngine Engine, string Player)> Claimed(string state, Probe probe, Wire? wire = null, Action<ClientEngine>? before = null)
    {
        var engine = cloud.Engine(state, probe, wire);
        before?.Invoke(engine);
        engine.Start();
        await StandIn.Until(() => engine.EnrollCode is not null);
        var claim = await cloud.Call(HttpMethod.Post, "/stub/claim/" + engine.EnrollCode);
        await StandIn.Until(() => engine.State == EngineState.Online);
        return (engine, (string)claim!["player_id"]!);
    }

    /// <summary>The bodies of one kind the stand-in logged for a player.</summary>
    private async Task<List<JsonNode?>> Log(string kind, string player) =>
        (await cloud.Call(HttpMethod.Get, "/stub/log"))![kind]!.AsArray()
            .Where(e => (string?)e!["player_id"] == player).Select(e => e!["body"]).ToList();

    /// <summary>
    /// A minimal 1.1 schedule: layout L1 with one 1920×1080 zone z1 at z 0, outputs ordinal:0 and
    /// edid:elsewhere, and entries e1 (an image with the given hash and size) and e2 (web). Unlike
    /// the client-core body, it has no group and no layout canvas.
    /// </summary>
    private static JsonObject Schedule(string publishId, string sha, int size)
    {
        JsonObject Box() => new() { ["x_px"] = 0, ["y_px"] = 0, ["w_px"] = 1920, ["h_px"] = 1080 };
        JsonObject Output(string key) => new() { ["output_key"] = key, ["screen_id"] = "s-" + key, ["viewport"] = Box(), ["layout_id"] = "L1" };
        JsonObject Entry(string id, string kind) => new() { ["id"] = id, ["zone_id"] = "z1", ["campaign_id"] = "cmp_1", ["kind"] = kind, ["duration_ms"] = 5000 };
        var zone = Box();
        zone["id"] = "z1";
        zone["z"] = 0;
        var image = Entry("e1", "image");
        image["asset"] = new JsonObject { ["sha256"] = sha, ["size"] = size, ["mime"] = "image/png" };
        var web = Entry("e2", "web");
        web["url"] = "https://example.org/";
        return new JsonObject
        {
            ["schema_version"] = "1.1", ["publish_id"] = publishId,
            ["layouts"] = new JsonArray(new JsonObject { ["id"] = "L1", ["zones"] = new JsonArray(zone) }),
            ["outputs"] = new JsonArray(Output("ordinal:0"), Output("edid:elsewhere")),
            ["entries"] = new JsonArray(image, web),
        };
    }

    /// <summary>
    /// Lowercase hex SHA-256, the same form the cache uses for its file names.
    /// </summary>
    private static string Hex(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }
}
