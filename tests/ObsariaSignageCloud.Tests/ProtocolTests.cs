/*
 * Exercises the signage protocol library piece by piece: canonical JSON, signed device requests
 * with replay and skew checks, release manifests and revocation notices, the anchor-rooted keyset
 * chain behind enrolment bindings and signed envelopes, QR encoding and layout, strict wire JSON,
 * the URL policy and the per-stream sequence guard. Each test makes fresh Ed25519 keys, so tests
 * share nothing but the fixed instant T0 and the API base URL. Refusals are checked through the
 * reason string on ProtocolException, so those exact strings are pinned as part of the contract.
 */
using System.Text;
using System.Text.Json.Nodes;
using Obsaria.Signage.Cloud.Protocol;
using Xunit;

namespace Obsaria.Signage.Cloud.Tests;

public class ProtocolTests
{
    /// <summary>
    /// Fixed instant that signing times are measured from; each Clock is an offset from it, so skew
    /// and expiry cases land on exact second counts.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
    private const string Api = "https://api.signage.example";

    /// <summary>
    /// TimeProvider frozen at one instant, so any verification that reads the current time sees
    /// exactly the value the test chose.
    /// </summary>
    private sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }

    /// <summary>The cloud's view of one device key.</summary>
    private sealed class DeviceKeys(IKeySigner key, bool revoked = false) : IKeyResolver
    {
        /// <summary>
        /// Knows only the single key it was built with and refuses any other id with unknown_key;
        /// the revoked flag answers for every key id asked about.
        /// </summary>
        public PublicKeyEntry Resolve(string keyId) => keyId == key.KeyId
            ? new PublicKeyEntry(key.KeyId, key.PublicKeyBase64Url) : throw new ProtocolException("unknown_key");
        public bool IsRevoked(string keyId) => revoked;
    }

    /// <summary>
    /// A new random seed on each call, so no two tests share keys.
    /// </summary>
    private static Ed25519KeySigner NewKey(string id) => new(id, Ed25519Crypto.NewSeed());

    private static PublicKeyEntry Entry(IKeySigner k) => new(k.KeyId, k.PublicKeyBase64Url);

    /// <summary>
    /// Requires the action to throw ProtocolException and returns its Reason, so refusals compare
    /// as plain strings.
    /// </summary>
    private static string Refusal(Action act) => Assert.Throws<ProtocolException>(act).Reason;

    [Fact]
    public void Jcs_follows_the_rfc8785_examples()
    {
        // The input mixes number spellings, escapes and key order; the expected output has sorted
        // keys, shortest number forms (4.50 becomes 4.5, 2e-3 becomes 0.002) and only the escapes
        // that are required.
        var node = JsonNode.Parse("{\"numbers\":[333333333.33333329,1E30,4.50,2e-3,0.000000000000000000000000001],"
            + "\"string\":\"\\u20ac$\\u000F\\u000aA'\\u0042\\u0022\\u005c\\\\\\\"\\/\",\"literals\":[null,true,false]}");
        Assert.Equal("{\"literals\":[null,true,false],\"numbers\":[333333333.3333333,1e+30,4.5,0.002,1e-27],"
            + "\"string\":\"€$\\u000f\\nA'B\\\"\\\\\\\\\\\"/\"}", Encoding.UTF8.GetString(Jcs.CanonicalBytes(node)));
    }

    [Fact]
    public void A_signed_request_verifies_once_and_its_replay_is_refused()
    {
        var device = NewKey("dev-p1");
        var clock = new Clock(T0.AddSeconds(20));
        // The same replay cache goes to both Verify calls below; it holds the memory of the first
        // acceptance.
        var replay = new InMemoryReplayCache(clock);
        byte[] body = Encoding.UTF8.GetBytes("{\"plays\":[]}");
        // Signed with a lower-case method but verified as POST, so the first Verify passing shows
        // that method case does not matter.
        var signed = RequestSignature.Sign(device, "post", "/api/player/proof-of-play", "", T0, body);

        Assert.Equal("dev-p1", RequestSignature.Verify(signed, "POST", "/api/player/proof-of-play", "", body, new DeviceKeys(device), clock, replay));
        // Presenting the identical signed request a second time at the same clock instant is
        // refused, because the cache already holds it.
        Assert.Equal("replay_detected", Refusal(() =>
            RequestSignature.Verify(signed, "POST", "/api/player/proof-of-play", "", body, new DeviceKeys(device), clock, replay)));
    }

    /// <summary>
    /// Each case changes exactly one thing from a valid request and expects one specific reason.
    /// </summary>
    [Theory]
    [InlineData("skew", "request_clock_skew")]
    [InlineData("body", "request_body_hash_mismatch")]
    [InlineData("revoked", "key_revoked")]
    [InlineData("path", "request_signature_invalid")]
    public void A_request_is_refused(string change, string reason)
    {
        var device = NewKey("dev-p1");
        byte[] body = Encoding.UTF8.GetBytes("{\"a\":1}");
        var signed = RequestSignature.Sign(device, "POST", "/api/player/heartbeat", "", T0, body);
        // At 301 s after signing, the clock is just past five minutes; every other case verifies
        // at the signing instant.
        var clock = new Clock(change == "skew" ? T0.AddSeconds(301) : T0);
        byte[] presented = change == "body" ? Encoding.UTF8.GetBytes("{\"a\":2}") : body;
        // Verifying against a path other than the signed one breaks the signature itself, so this
        // case gives the generic request_signature_invalid.
        string path = change == "path" ? "/api/player/proof-of-play" : "/api/player/heartbeat";

        // A new replay cache for each case keeps the replay check out of the way, so only the one
        // change decides the reason.
        Assert.Equal(reason, Refusal(() => RequestSignature.Verify(signed, "POST", path, "", presented,
            new DeviceKeys(device, revoked: change == "revoked"), clock, new InMemoryReplayCache(clock))));
    }

    [Fact]
    public void A_release_manifest_verifies_and_a_changed_one_does_not()
    {
        var seed = Ed25519Crypto.NewSeed();
        // sha is 64 'a' characters, the length of a hex SHA-256 digest.
        string key = Ed25519Crypto.PublicKeyBase64Url(seed), sha = new('a', 64), url = "https://r.example/player-1.4.0.zip";
        // SigningInput ties version, URL and digest together, so swapping only the URL makes the
        // same signature fail, as the second assertion shows.
        string signature = Base64Url.Encode(Ed25519Crypto.Sign(seed, ReleaseManifest.SigningInput("1.4.0", url, sha)));

        Assert.True(ReleaseManifest.Verify(key, "1.4.0", url, sha, signature));
        Assert.False(ReleaseManifest.Verify(key, "1.4.0", "https://r.example/other-1.4.0.zip", sha, signature));
    }

    [Fact]
    public void A_revocation_notice_signs_verifies_and_parses_but_not_from_non_canonical_bytes()
    {
        var seed = Ed25519Crypto.NewSeed();
        string key = Ed25519Crypto.PublicKeyBase64Url(seed);
        var notice = new RevocationNotice(3, "1.3.0", ["1.4.0", "1.5.1"]);
        // Sign returns the notice text and its signature as strings; TryVerify takes both back and
        // hands out the parsed notice.
        var (text, signature) = notice.Sign(seed);

        Assert.True(RevocationNotice.TryVerify(key, text, signature, out var parsed));
        Assert.Equal((3, "1.3.0"), (parsed!.Serial, parsed.MinVersion));
        Assert.Equal(notice.Withdrawn, parsed.Withdrawn);
        // A public key from an unrelated seed must not accept the same text and signature.
        Assert.False(RevocationNotice.TryVerify(Ed25519Crypto.PublicKeyBase64Url(Ed25519Crypto.NewSeed()), text, signature, out _));

        // Properly signed, but with a space the canonical form has not.
        byte[] loose = Encoding.UTF8.GetBytes(" " + Encoding.UTF8.GetString(notice.CanonicalBytes()));
        // The loose bytes carry a correct signature, so the refusal below rests only on their
        // differing from the notice's canonical form.
        string looseSignature = Base64Url.Encode(Ed25519Crypto.Sign(seed, RevocationNotice.SigningInput(loose)));
        Assert.False(RevocationNotice.TryVerify(key, Base64Url.Encode(loose), looseSignature, out _));
    }

    /// <summary>
    /// The notice has minimum 1.3.0 and withdraws 1.4.0; 1.10.0 passes because 10 &gt; 3 as a
    /// number, although "1.10" sorts before "1.3" as text.
    /// </summary>
    [Theory]
    [InlineData("1.2.9", true)]      // below the minimum
    [InlineData("1.4.0", true)]      // withdrawn
    [InlineData("1.10.0", false)]    // compared by number, not text
    [InlineData("1.3.0-rc1", false)] // the prerelease suffix is ignored
    [InlineData("1.x", true)]        // unreadable means unsafe
    public void Revokes_follows_the_minimum_and_the_withdrawn_list(string version, bool revoked) =>
        Assert.Equal(revoked, new RevocationNotice(3, "1.3.0", ["1.4.0"]).Revokes(version));

    /// <summary>
    /// Holds the anchor, the two-entry chain and both server keys, so refusal cases can choose the
    /// old or the current key as signer.
    /// </summary>
    private sealed record Cloud(TrustAnchor Anchor, JsonArray Chain, Ed25519KeySigner Old, Ed25519KeySigner Current);

    /// <summary>Anchor, then srv-1, then srv-2 with srv-1 still listed but revoked: a key rotation.</summary>
    private static Cloud NewCloud()
    {
        var anchor = NewKey("anchor-1");
        var old = NewKey("srv-1");
        var current = NewKey("srv-2");
        // Entry 1, signed by the anchor, lists srv-1; entry 2 is signed by srv-1, adds srv-2 and
        // revokes srv-1, so srv-2 is endorsed only by way of srv-1.
        var chain = new JsonArray(
            Keyset.SignEntry(1, [Entry(old)], [], anchor),
            Keyset.SignEntry(2, [Entry(old), Entry(current)], ["srv-1"], old));
        // The verifier is given only the anchor's key id and public key.
        return new Cloud(new TrustAnchor(anchor.KeyId, anchor.PublicKeyBase64Url), chain, old, current);
    }

    /// <summary>
    /// Builds the claimed answer with a binding signature from bindingKey over player id, device
    /// key id, nonce, API URL and an empty fifth value; the chain is deep-cloned because a JsonNode
    /// that already has a parent cannot be attached to a second one.
    /// </summary>
    private static JsonObject Claimed(JsonArray chain, IKeySigner bindingKey, string nonce) => new()
    {
        ["status"] = "claimed",
        ["player_id"] = "p1",
        ["device_key_id"] = "dev-p1",
        ["api_base_url"] = Api,
        ["ws_url"] = "",
        ["keysets"] = chain.DeepClone(),
        ["binding"] = new JsonObject
        {
            ["key_id"] = bindingKey.KeyId,
            ["signature"] = Base64Url.Encode(bindingKey.Sign(EnrollBinding.SigningInput("p1", "dev-p1", nonce, Api, ""))),
        },
    };

    [Fact]
    public void A_claimed_enrolment_verifies_against_the_anchor_through_the_keyset_chain()
    {
        var cloud = NewCloud();
        // The expected nonce equals the signed one, so the binding holds and the identity exposes
        // the verified keyset.
        var identity = EnrollBinding.VerifyClaimed(Claimed(cloud.Chain, cloud.Current, "own-nonce"), cloud.Anchor, "own-nonce");

        Assert.Equal(("p1", "dev-p1", Api), (identity.PlayerId, identity.DeviceKeyId, identity.ApiBaseUrl));
        Assert.Equal(2, identity.Keyset.Serial);
        // srv-1 is still listed in the final keyset, but marked revoked.
        Assert.True(identity.Keyset.IsRevoked("srv-1"));
    }

    [Theory]
    [InlineData("nonce", "binding_signature_invalid")]
    [InlineData("revoked", "binding_key_revoked")]
    [InlineData("unendorsed", "binding_key_not_endorsed_by_keyset")]
    [InlineData("tampered", "keyset_signature_invalid")]
    [InlineData("revoked-signer", "keyset_signer_revoked")]
    [InlineData("other-anchor", "keyset_not_signed_by_anchor")]
    public void A_claimed_enrolment_is_refused(string fault, string reason)
    {
        var cloud = NewCloud();
        // Cloned, so faults can edit the chain while cloud.Chain stays intact.
        var chain = (JsonArray)cloud.Chain.DeepClone();
        // A fresh anchor with a different id and key, which an untouched chain cannot lead back
        // to.
        var anchor = fault == "other-anchor" ? new TrustAnchor("anchor-2", NewKey("anchor-2").PublicKeyBase64Url) : cloud.Anchor;
        // Emptying entry 2's revoked list after signing changes its bytes, so its signature no
        // longer matches.
        if (fault == "tampered") chain[1]!["revoked"] = new JsonArray();
        // srv-1 is revoked by entry 2, so it may not sign entry 3.
        if (fault == "revoked-signer") chain.Add(Keyset.SignEntry(3, [Entry(cloud.Current)], [], cloud.Old));
        // srv-1 is listed but revoked, srv-9 was never listed, and srv-2 is valid for every other
        // case.
        IKeySigner binder = fault switch { "revoked" => cloud.Old, "unendorsed" => NewKey("srv-9"), _ => cloud.Current };
        // The nonce case signs a nonce other than the own-nonce that verification expects.
        var claimed = Claimed(chain, binder, fault == "nonce" ? "someone-elses" : "own-nonce");

        Assert.Equal(reason, Refusal(() => EnrollBinding.VerifyClaimed(claimed, anchor, "own-nonce")));
    }

    /// <summary>
    /// A minimal command body at schema 1.1; the envelope tests pass reboot as the name to make
    /// schema checking fail.
    /// </summary>
    private static JsonObject TestPatternCommand(string name = "output_test_pattern") => new()
    {
        ["schema_version"] = "1.1",
        ["command_id"] = "c1",
        ["seq"] = 1,
        ["name"] = name,
        ["args"] = new JsonObject { ["duration_s"] = 30, ["outputs"] = new JsonArray() },
    };

    /// <summary>
    /// Serialises a node to the UTF-8 bytes that Envelope.Verify parses, as they would arrive over
    /// the wire.
    /// </summary>
    private static byte[] Bytes(JsonNode node) => Encoding.UTF8.GetBytes(node.ToJsonString());

    [Fact]
    public void An_envelope_signs_and_verifies_to_its_body()
    {
        var cloud = NewCloud();
        // Signed by srv-2 at T0 with a two-minute lifetime; verifying 30 s later falls inside it.
        var envelope = Envelope.Sign("command", TestPatternCommand(), cloud.Current, T0, TimeSpan.FromMinutes(2));

        // VerifyChain turns the anchored chain into the keyset that the envelope signer is looked
        // up in; Verify returns the body object.
        var body = Envelope.Verify(Bytes(envelope), "command", Keyset.VerifyChain(cloud.Chain, cloud.Anchor), T0.AddSeconds(30));
        Assert.Equal("c1", (string?)body["command_id"]);
    }

    [Theory]
    [InlineData("expired", "envelope_expired")]
    [InlineData("type", "envelope_wrong_type")]
    [InlineData("lifetime", "envelope_lifetime_exceeded")]
    [InlineData("schema", "schema_invalid:command-1.1")]
    [InlineData("revoked", "key_revoked")]
    [InlineData("tampered", "envelope_signature_invalid")]
    public void An_envelope_is_refused(string fault, string reason)
    {
        var cloud = NewCloud();
        // The revoked case signs with srv-1, which the verified keyset lists but has revoked.
        var signer = fault == "revoked" ? cloud.Old : cloud.Current;
        var envelope = Envelope.Sign("command", TestPatternCommand(fault == "schema" ? "reboot" : "output_test_pattern"),
            signer, T0, TimeSpan.FromMinutes(5));
        if (fault == "lifetime")
        {
            // Expiry moved to 301 s after T0 and then re-signed, so the signature is valid but the
            // lifetime is over five minutes.
            envelope["expires_at"] = Timestamps.Format(T0.AddSeconds(301));
            envelope["signature"] = Base64Url.Encode(signer.Sign(Envelope.SigningInput(envelope)));
        }
        // Editing the body after signing leaves the signature stale.
        if (fault == "tampered") envelope["body"]!["seq"] = 2;
        // Past the five-minute lifetime and the five-minute skew allowance.
        var now = fault == "expired" ? T0.AddSeconds(601) : T0.AddSeconds(30);

        // The type case asks for schedule while the envelope was signed as command.
        Assert.Equal(reason, Refusal(() => Envelope.Verify(Bytes(envelope), fault == "type" ? "schedule" : "command",
            Keyset.VerifyChain(cloud.Chain, cloud.Anchor), now)));
    }

    [Fact]
    public void Qr_encodes_the_standard_symbol()
    {
        // Rows of the version-2, level-L, byte-mode symbol as an independent encoder
        // (libqrencode) draws it for this URL, one hex number a row, leftmost module highest.
        string[] expected = ("1fd907f 1048d41 174da5d 174095d 174655d 1046141 1fd557f 0012b00 1b48541 0f13f3e 01763a9 "
            + "140144f 025d341 1930b12 1864adf 17266ad 13e1bf6 0011916 1fc6951 1048f11 17557f1 17567c0 174a29f 1050437 1fd1589").Split(' ');
        // This URL needs a 25 by 25 symbol, as the size check asserts.
        var m = QrMatrix.Encode("https://signage.example/e/K7Q2XW");

        Assert.Equal(25, m.GetLength(0));
        // Packs each row into a 25-bit number with the leftmost module as the highest bit, then
        // writes seven hex digits, so rows compare as the strings above.
        var rows = Enumerable.Range(0, 25).Select(y => Enumerable.Range(0, 25).Aggregate(0, (v, x) => v << 1 | (m[y, x] ? 1 : 0)).ToString("x7"));
        Assert.Equal(expected, rows);
    }

    [Fact]
    public void Qr_layout_keeps_whole_modules_and_the_quiet_zone()
    {
        // 21 modules plus four quiet modules on each side make 29; 300 / 29 rounds down to 10 px
        // per module, and 29 × 10 gives 290 px; 115 / 29 gives 3.
        Assert.Equal((10, 290), QrLayout.Plan(21, 300));
        Assert.Equal((0, 0), QrLayout.Plan(21, 115)); // 3 px a module is below the minimum

        var modules = new bool[21, 21];
        modules[0, 0] = modules[20, 20] = true;
        // At 2 px per module, (21 + 8) × 2 = 58 cells; module (0,0) covers cells 8–9 and module
        // (20,20) covers 48–49, so 2 modules × 4 cells make 8 set cells.
        var grid = QrLayout.Rasterize(modules, 2);
        Assert.Equal(58, grid.GetLength(0));
        Assert.Equal(8, grid.Cast<bool>().Count(d => d));
        Assert.True(grid[8, 8] && grid[9, 9] && grid[49, 49]);
        Assert.False(grid[7, 7] || grid[10, 10] || grid[50, 50]);
    }

    /// <summary>
    /// 9007199254740992 is 2^53, the first integer past the range in which every integer has an
    /// exact double; 64 is the byte limit that the long string exceeds.
    /// </summary>
    [Theory]
    [InlineData("{\"a\":1,\"a\":2}", "json_duplicate_key")]
    [InlineData("{\"a\":1.5}", "json_float_on_the_wire")]
    [InlineData("{\"a\":9007199254740992}", "json_integer_out_of_range")]
    [InlineData("{\"a\":1} {}", "json_malformed")]
    [InlineData("{\"a\":1,}", "json_malformed")]
    [InlineData("{/*c*/\"a\":1}", "json_malformed")]
    [InlineData("[1]", "json_not_an_object")]
    [InlineData("{\"a\":\"0123456789012345678901234567890123456789012345678901234567890\"}", "body_too_large")]
    [InlineData("deep", "json_malformed")]
    public void Strict_json_refuses_what_the_wire_forbids(string json, string reason)
    {
        // 25 nested arrays inside the object go past the parser's depth limit, and that is
        // reported as json_malformed.
        if (json == "deep") json = "{\"a\":" + new string('[', 25) + new string(']', 25) + "}";
        Assert.Equal(reason, Refusal(() => StrictJson.ParseObject(Encoding.UTF8.GetBytes(json), 64)));
    }

    /// <summary>
    /// Only plain https on the default port with a public host passes; http, a port, user info,
    /// localhost, .local names, private, link-local and IPv4-mapped loopback addresses are refused.
    /// </summary>
    [Theory]
    [InlineData("https://signage.example/menu", true)]
    [InlineData("http://signage.example/menu", false)]
    [InlineData("https://signage.example:8443/", false)]
    [InlineData("https://user@signage.example/", false)]
    [InlineData("https://localhost/", false)]
    [InlineData("https://printer.local/", false)]
    [InlineData("https://10.1.2.3/", false)]
    [InlineData("https://169.254.169.254/latest", false)]
    [InlineData("https://[::ffff:127.0.0.1]/", false)]
    public void Url_policy_lets_only_public_https_through(string url, bool allowed) =>
        Assert.Equal(allowed, WebUrlPolicy.IsAllowed(url, out _));

    /// <summary>
    /// Framed embeds must match the known player shapes exactly: an extra or repeated query
    /// parameter, or youtube.com in place of youtube-nocookie.com, is refused.
    /// </summary>
    [Theory]
    [InlineData("https://www.youtube-nocookie.com/embed/dQw4w9WgXcQ", true)]
    [InlineData("https://www.youtube-nocookie.com/embed/videoseries?list=PLabcdefghij12", true)]
    [InlineData("https://www.youtube-nocookie.com/embed/videoseries?list=PLabcdefghij12&color=red", false)]
    [InlineData("https://www.youtube.com/embed/dQw4w9WgXcQ", false)]
    [InlineData("https://player.vimeo.com/video/123456?h=abc123def", true)]
    [InlineData("https://player.vimeo.com/video/123456?autoplay=1&autoplay=1", false)]
    public void Url_policy_knows_the_framed_player_shapes(string url, bool framed) =>
        Assert.Equal(framed, WebUrlPolicy.IsFramedEmbed(url));

    [Fact]
    public void Sequence_guard_accepts_rises_skips_repeats_and_refuses_rollbacks()
    {
        // Each stream name keeps its own high-water mark: an equal value is ignored, a lower one
        // is rejected, and zero throws sequence_out_of_range instead of returning an outcome.
        var guard = new SequenceGuard();
        Assert.Equal(SequenceGuard.Outcome.Accepted, guard.Offer("commands", 5));
        Assert.Equal(SequenceGuard.Outcome.DuplicateIgnored, guard.Offer("commands", 5));
        Assert.Equal(SequenceGuard.Outcome.RollbackRejected, guard.Offer("commands", 4));
        Assert.Equal(SequenceGuard.Outcome.Accepted, guard.Offer("other", 1));
        Assert.Equal(5, guard.HighWater("commands"));
        Assert.Equal("sequence_out_of_range", Refusal(() => guard.Offer("commands", 0)));
    }
}
