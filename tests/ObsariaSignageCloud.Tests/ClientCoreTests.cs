/*
 * Exercises the client core pieces one at a time, with no network: the asset cache, schedule
 * parsing and its cut against an output inventory, playlist entries, the inventory digest, the
 * revocation store and its reporting, the terms gate, the player image checks, test pattern
 * results, zone media planning and the web failure guard. xUnit builds a fresh instance for each
 * test, so every test gets its own empty temporary folder from the constructor, and Dispose
 * removes it afterwards. Shared helpers supply fixed inputs: a pinned clock, a SHA-256 hex helper,
 * a seven-byte payload, a 1.1 schedule body and synthetic executable headers.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Obsaria.Signage.Cloud.ClientCore;
using Obsaria.Signage.Cloud.ClientCore.Rendering;
using Obsaria.Signage.Cloud.ClientCore.Weather;
using Obsaria.Signage.Cloud.Protocol;
using Xunit;

namespace Obsaria.Signage.Cloud.Tests;

public sealed class ClientCoreTests : IDisposable
{
    /// <summary>
    /// A GUID in the "N" format keeps the folder unique per instance, so tests that assert an empty
    /// cache folder or read files back never see another test's files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "obsaria-tests-" + Guid.NewGuid().ToString("N"));

    public ClientCoreTests() => Directory.CreateDirectory(_dir);

    /// <summary>
    /// Recursive, because tests create subfolders such as "state" and "install" beneath it.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// A TimeProvider that returns the same instant on every call, so a timestamp written by the
    /// code under test can be compared as an exact string.
    /// </summary>
    private sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }

    /// <summary>
    /// Lowercase hex of the SHA-256 digest, 64 characters long. The cache receives this as the
    /// expected hash, and the stored file carries it as its name, which the prune test relies on.
    /// </summary>
    private static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// Seven bytes long, so the size cases below declare 7 (correct), 8 ("short") and 6 ("long").
    /// </summary>
    private static readonly byte[] Png = [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3];

    [Fact]
    public async Task The_asset_cache_stores_by_hash_and_prunes_what_is_no_longer_named()
    {
        var cache = new AssetCache(_dir);
        // StoreAsync receives the expected hash, the declared size and the MIME type along with
        // the content stream, and returns the path of the stored file.
        string path = await cache.StoreAsync(Sha(Png), Png.Length, "image/png", new MemoryStream(Png));

        Assert.Equal(Png, File.ReadAllBytes(path));
        Assert.True(cache.Has(Sha(Png)));
        // A 64-character name that the keep set below does not contain, like an asset that no
        // schedule names any more.
        string stale = Path.Combine(_dir, new string('b', 64));
        File.WriteAllText(stale, "old");
        // A leftover temporary file whose name begins with the kept hash; Prune still removes it,
        // so a kept hash protects only the file named exactly by it.
        File.WriteAllText(Path.Combine(_dir, Sha(Png) + ".tmp-dead"), "half");

        // Prune returns how many files it removed: the stale asset plus the temporary file make 2.
        Assert.Equal(2, cache.Prune(new HashSet<string> { Sha(Png) }));
        Assert.Equal([path], Directory.GetFiles(_dir));
    }

    [Theory]
    [InlineData("hash", AssetRefusalReason.HashMismatch)]
    [InlineData("short", AssetRefusalReason.SizeMismatch)]
    [InlineData("long", AssetRefusalReason.Oversize)]
    [InlineData("mime", AssetRefusalReason.MimeNotAllowed)]
    [InlineData("name", AssetRefusalReason.SizeMismatch)]
    public async Task The_asset_cache_refuses_what_does_not_match_its_manifest(string fault, AssetRefusalReason reason)
    {
        // Each case breaks one input and keeps the rest valid. "name" passes the real hash behind
        // a "../../" prefix, and the expected refusal for it is SizeMismatch.
        string hash = fault switch { "hash" => new string('c', 64), "name" => "../../" + Sha(Png), _ => Sha(Png) };
        // With the seven-byte stream, "short" declares 8 bytes, so the stream ends early
        // (SizeMismatch). "long" declares 6, so the stream runs past the declared size (Oversize).
        long size = fault switch { "short" => Png.Length + 1, "long" => Png.Length - 1, _ => Png.Length };

        var refused = await Assert.ThrowsAsync<AssetRefusedException>(() =>
            new AssetCache(_dir).StoreAsync(hash, size, fault == "mime" ? "text/html" : "image/png", new MemoryStream(Png)));
        Assert.Equal(reason, refused.Reason);
        // A refused store leaves no file, partial or final, at the top of the cache folder.
        Assert.Empty(Directory.GetFiles(_dir));
    }

    /// <summary>
    /// 64 characters, the shape of a hex SHA-256. It is only ever compared as a string; no content
    /// with this hash is stored.
    /// </summary>
    private static readonly string AssetHash = new('d', 64);

    /// <summary>A 1.1 schedule body.</summary>
    private static JsonObject Schedule11() => (JsonObject)JsonNode.Parse("""
        {"schema_version":"1.1","publish_id":"pub-7",
         "group":{"group_id":"g1","output_mode":"spanned","canvas":{"w_px":3840,"h_px":1080},"geometry_hash":"gh"},
         "layouts":[{"id":"L1","canvas":{"w_px":1920,"h_px":1080},"zones":[
           {"id":"z2","z":2,"x_bp":5000,"y_bp":0,"w_bp":5000,"h_bp":10000},
           {"id":"z1","z":1,"x_px":0,"y_px":0,"w_px":960,"h_px":1080,"content_kind":"web"}]}],
         "outputs":[
           {"output_key":"edid:a","screen_id":"s1","viewport":{"x_px":0,"y_px":0,"w_px":1920,"h_px":1080},"layout_id":"L1","campaign_id":"cmp_1","rotation_deg":90,"mute":true},
           {"output_key":"edid:b","screen_id":"s2","viewport":{"x_px":1920,"y_px":0,"w_px":1920,"h_px":1080},"layout_id":"L1","campaign_id":"cmp_1"},
           {"output_key":"edid:c","screen_id":"s3","viewport":{"x_px":3000,"y_px":0,"w_px":1920,"h_px":1080},"layout_id":"L1","campaign_id":"cmp_1"}],
         "entries":[
           {"id":"e1","zone_id":"z2","campaign_id":"cmp_1","kind":"image","duration_ms":8000,"asset":{"sha256":"ASSET","size":1234,"mime":"image/png"}},
           {"id":"e2","zone_id":"z2","campaign_id":"cmp_1","kind":"video","duration_ms":15000,"asset":{"sha256":"ASSET","size":99,"mime":"video/mp4"},"muted":true},
           {"id":"e3","zone_id":"z1","campaign_id":"cmp_1","kind":"web","duration_ms":30000,"url":"https://menu.example/today"},
           {"id":"e4","zone_id":"z1","campaign_id":"cmp_2","kind":"weather","duration_ms":10000,
            "weather":{"lat_e6":52520000,"lon_e6":13405000,"units":"imperial","style":"hourly","place":"Berlin"}}]}
        """.Replace("ASSET", AssetHash))!;

    /// <summary>
    /// The schema minors the parser accepts. Passing a set without "1.1" makes the same body fail
    /// with unknown_schedule_minor.
    /// </summary>
    private static readonly HashSet<string> BothMinors = ["1.0", "1.1"];

    [Fact]
    public void A_1_1_schedule_parses_to_plans_and_a_1_0_one_to_none()
    {
        var parsed = ScheduleDocument.Parse(Schedule11(), BothMinors);

        // Three plans, one per output in the body. This includes edid:c, whose viewport runs off
        // the canvas; dropping outputs is left to IntersectWithInventory.
        Assert.Equal(("1.1", "pub-7", 3), (parsed.Minor, parsed.PublishId, parsed.RenderPlans.Count));
        var plan = parsed.RenderPlans[0];
        // Only the first output sets rotation_deg and mute, and its campaign_id is carried onto
        // the plan.
        Assert.Equal((90, true, "cmp_1"), (plan.RotationDeg, plan.Mute, plan.CampaignId));
        // Sorted by z; basis points resolve against the layout's canvas.
        Assert.Equal(new ZonePlan("z1", 0, 0, 960, 1080, 1, null!, "web", "contain"), plan.Zones[0]);
        // z2 gives its box in basis points of the 1920×1080 layout canvas: x_bp 5000 becomes 5000
        // × 1920 / 10000 = 960, w_bp 5000 becomes 960, and h_bp 10000 becomes 1080. It declares no
        // content_kind yet is expected as "image", and both zones get fit "contain".
        Assert.Equal(new ZonePlan("z2", 960, 0, 960, 1080, 2, null!, "image", "contain"), plan.Zones[1]);

        // A 1.0 body with an empty items array parses with its minor but yields no render plans,
        // rather than failing.
        var old = ScheduleDocument.Parse(new JsonObject { ["schema_version"] = "1.0", ["items"] = new JsonArray() }, BothMinors);
        Assert.Equal("1.0", old.Minor);
        Assert.Empty(old.RenderPlans);
        // ProtocolException carries a machine-readable Reason string, which is compared exactly.
        Assert.Equal("unknown_schedule_minor",
            Assert.Throws<ProtocolException>(() => ScheduleDocument.Parse(Schedule11(), new HashSet<string> { "1.0" })).Reason);
    }

    [Fact]
    public void The_inventory_intersection_sets_aside_absent_and_off_canvas_outputs()
    {
        var parsed = ScheduleDocument.Parse(Schedule11(), BothMinors);
        // edid:a is present, and its viewport 0..1920 fits the 3840-wide group canvas. edid:b is
        // absent from the inventory. edid:c is present, but its viewport runs from 3000 to 4920,
        // past 3840. edid:x exists only in the inventory and appears in none of the lists checked
        // here.
        var cut = ScheduleDocument.IntersectWithInventory(parsed, new HashSet<string> { "edid:a", "edid:c", "edid:x" });

        Assert.Equal(["edid:a"], cut.Kept.Select(p => p.OutputKey));
        Assert.Equal(["edid:b"], cut.UnknownOutputs);
        Assert.Equal(["edid:c"], cut.OffCanvasOutputs);
    }

    [Fact]
    public void Playlist_entries_are_read_from_the_schedule_body()
    {
        var body = Schedule11();
        // The same body also validates against the schedule-1.1 schema, so the parsing below works
        // on schema-valid input.
        Assert.True(SchemaRegistry.IsValid("schedule-1.1", body));
        var entries = PlaylistEntry.ParseAll(body);

        // Entries keep the order they have in the body.
        Assert.Equal(["image", "video", "web", "weather"], entries.Select(e => e.Kind));
        Assert.Equal(new PlaylistEntry("e1", "image", 8000, new PlaylistAttribution("z2", "cmp_1"), new PlaylistAsset(AssetHash, 1234, "image/png")), entries[0]);
        Assert.Equal((new PlaylistAsset(AssetHash, 99, "video/mp4"), true), (entries[1].Asset, entries[1].Video!.Muted));
        Assert.Equal("https://menu.example/today", entries[2].Web!.Url);
        // Coordinates stay the integers given, and the units and style strings map to enum
        // members.
        Assert.Equal(new PlaylistWeather(52520000, 13405000, WeatherUnits.Imperial, WeatherStyle.Hourly, "Berlin"), entries[3].Weather);
        Assert.Equal("cmp_2", entries[3].Attribution!.CampaignId);

        ((JsonObject)body["entries"]![0]!).Remove("asset");
        // With asset removed from the image entry e1, the whole parse fails and names the field,
        // rather than skipping that entry.
        Assert.Equal("missing_field:asset", Assert.Throws<ProtocolException>(() => PlaylistEntry.ParseAll(body)).Reason);
    }

    [Fact]
    public void The_inventory_digest_does_not_depend_on_enumeration_order()
    {
        var a = new OutputInfo("edid:a", "edid", 0, true, 1920, 1080, RefreshMhz: 60000);
        var b = new OutputInfo("edid:b", "edid", 1, false, 1080, 1920, Vx: 1920, RotationDeg: 90);

        // The same two outputs in either order give one digest, so the enumeration order does not
        // feed into it.
        Assert.Equal(OutputReports.Digest([a, b]), OutputReports.Digest([b, a]));
        // A copy of b with only its rotation changed from 90 to 270 gives a different digest, so
        // rotation is part of what is hashed.
        Assert.NotEqual(OutputReports.Digest([a, b]), OutputReports.Digest([a, b with { RotationDeg = 270 }]));
    }

    /// <summary>
    /// Builds the stored form of a notice, with the notice text under "revocation" and its
    /// signature under "revocation_signature". It is used to put a notice straight into the shipped
    /// file.
    /// </summary>
    private static string Kept(string revocation, string signature) =>
        new JsonObject { ["revocation"] = revocation, ["revocation_signature"] = signature }.ToJsonString();

    [Fact]
    public void The_revocation_store_keeps_the_best_verified_notice_and_the_reporting_offers_it()
    {
        // A fresh Ed25519 seed for each run. The store is given only its base64url public key, so
        // it can check signatures but cannot make them.
        var seed = Ed25519Crypto.NewSeed();
        string key = Ed25519Crypto.PublicKeyBase64Url(seed);
        var fs = new PhysicalUpdateFileSystem();
        // Two candidate files: one under state that the store writes to, and one under install
        // that this test fills directly.
        string written = Path.Combine(_dir, "state", RevocationStore.FileName);
        string shipped = Path.Combine(_dir, "install", RevocationStore.FileName);
        // Sign returns the notice text and its signature. Notices 1 to 3 raise the serial each
        // time.
        var (n1, s1) = new RevocationNotice(1, "1.0.0", []).Sign(seed);
        var (n2, s2) = new RevocationNotice(2, "1.3.0", []).Sign(seed);
        var (n3, s3) = new RevocationNotice(3, "1.5.0", ["1.6.0"]).Sign(seed);
        var store = new RevocationStore(fs, key, written, shipped);

        // A notice offered with another notice's signature fails verification, and Offer returns
        // null.
        Assert.Null(store.Offer(n2, s1));
        Assert.Equal(2, store.Offer(n2, s2)!.Notice.Serial);
        // Notice 1 verifies but has a lower serial, so the best notice stays at serial 2.
        Assert.Equal(2, store.Offer(n1, s1)!.Notice.Serial);
        // Kept on disk: a store opened afresh reads it back.
        var reopened = new RevocationStore(fs, key, written, shipped);
        Assert.Equal(2, reopened.Best()!.Notice.Serial);
        // A higher serial elsewhere wins, and a corrupt write does not hide it.
        fs.WriteAllTextAtomic(shipped, Kept(n3, s3));
        fs.WriteAllTextAtomic(written, "{\"revocation\":");
        // Best picks up files that changed after the store was opened. The shipped serial 3 wins,
        // and the truncated JSON in the written file is passed over.
        Assert.Equal(3, reopened.Best()!.Notice.Serial);
        // Under notice 3, version 1.4.2 gets the refusal "release_revoked". Version 1.5.0, checked
        // at the end, yields no pending report.
        Assert.Equal("release_revoked", reopened.RefusalFor("1.4.2"));

        // The pinned clock makes the report's "at" field exact: UTC in ISO 8601 form, with whole
        // seconds and a Z suffix.
        var reporting = new RevocationReporting(reopened, "1.4.2", new Clock(new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero)));
        var report = reporting.PendingReport()!;
        Assert.Equal((RevocationReporting.ReportCode, "2026-12-14T12:00:00Z"), ((string?)report["code"], (string?)report["at"]));
        // A report is still pending after MarkReported, so marking does not withdraw it.
        reporting.MarkReported();
        Assert.NotNull(reporting.PendingReport());
        // For 1.5.0 there is nothing to report under notice 3; this reporting is built without an
        // explicit clock.
        Assert.Null(new RevocationReporting(reopened, "1.5.0").PendingReport());
    }

    [Fact]
    public async Task The_terms_gate_ends_in_one_of_its_four_outcomes()
    {
        var now = new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
        // Each call opens a fresh TermsAcceptanceStore on the root, answers the prompt with agree,
        // fixes the time and asks about terms version 1.4.0. Any state carried between calls
        // therefore lives on disk.
        Task<TermsOutcome> Gate(string root, bool agree) =>
            TermsGate.EnsureAcceptedAsync(new TermsAcceptanceStore(root), _ => Task.FromResult(agree), () => now, "1.4.0", default);

        Assert.Equal(TermsOutcome.Declined, await Gate(_dir, agree: false));
        // Declining records nothing, so a new store still decides MustShow.
        Assert.Equal(TermsDecision.MustShow, new TermsAcceptanceStore(_dir).Decide());
        Assert.Equal(TermsOutcome.Accepted, await Gate(_dir, agree: true));
        // Once acceptance is saved, the prompt's false answer has no effect and the outcome is
        // AlreadyAccepted.
        Assert.Equal(TermsOutcome.AlreadyAccepted, await Gate(_dir, agree: false));
        // A state folder that is a file cannot hold the record.
        string blocked = Path.Combine(_dir, "blocked");
        File.WriteAllText(blocked, "");
        // The user agreed, but the store cannot write under a path that is a file. The gate
        // returns AcceptedNotSaved instead of throwing.
        Assert.Equal(TermsOutcome.AcceptedNotSaved, await Gate(blocked, agree: true));
    }

    /// <summary>The first 4 KB of an image: DOS header, PE signature, optional header of the given
    /// magic, and the CLR data directory set when managed.</summary>
    private static byte[] Image(string kind)
    {
        // PrefixBytes zero bytes. "text" returns them untouched, so no header signature is found.
        var b = new byte[WindowsPlayerImage.PrefixBytes];
        if (kind == "text") return b;
        b[0] = (byte)'M';
        b[1] = (byte)'Z';
        // The 32-bit offset at 0x3C points to the PE signature, which is placed at 0x80.
        BitConverter.GetBytes(0x80).CopyTo(b, 0x3C);
        b[0x80] = (byte)'P';
        b[0x81] = (byte)'E';
        ushort magic = kind == "pe32+" ? (ushort)0x20B : (ushort)0x10B;
        // The optional header magic sits after the 4-byte signature and the 20-byte file header,
        // at 0x80 + 24. 0x10B marks PE32 and 0x20B marks PE32+.
        BitConverter.GetBytes(magic).CopyTo(b, 0x80 + 24);
        // Data directories start 96 bytes into a PE32 optional header and 112 bytes into a PE32+
        // one, and the CLR entry is the fifteenth 8-byte directory. For PE32 that gives 0x80 + 24
        // + 96 + 112 = 360.
        int clr = 0x80 + 24 + (magic == 0x10B ? 96 : 112) + 14 * 8;
        if (kind != "native")
        {
            // A nonzero address and size in the CLR directory mark the image as managed; "native"
            // leaves them zero.
            BitConverter.GetBytes(0x2008).CopyTo(b, clr);
            BitConverter.GetBytes(0x48).CopyTo(b, clr + 4);
        }
        return b;
    }

    /// <summary>
    /// The arguments are the image prefix, the version read from the file and the offered version
    /// 1.4.0; null means accepted. A trailing space in the read version still matches, "1.4" does
    /// not, and a blank version counts as unreadable.
    /// </summary>
    [Theory]
    [InlineData("pe32", "1.4.0", null)]
    [InlineData("pe32+", "1.4.0 ", null)]
    [InlineData("native", "1.4.0", WindowsPlayerImage.NotManaged)]
    [InlineData("text", "1.4.0", WindowsPlayerImage.NotPe)]
    [InlineData("pe32", "1.4", WindowsPlayerImage.VersionMismatch)]
    [InlineData("pe32", " ", WindowsPlayerImage.VersionUnreadable)]
    public void The_player_image_check_wants_a_managed_pe_of_the_offered_version(string kind, string version, string? refusal) =>
        Assert.Equal(refusal, WindowsPlayerImage.RefusalFor(Image(kind), version, "1.4.0"));

    [Fact]
    public void The_folder_check_takes_a_native_host_with_a_managed_player_dll()
    {
        // The host may be native as long as the player DLL is managed and both versions match the
        // offer.
        Assert.Null(WindowsPlayerImage.FolderRefusalFor(Image("native"), "1.4.0", Image("pe32"), "1.4.0"));
        // A native player DLL is refused as NotManaged.
        Assert.Equal(WindowsPlayerImage.NotManaged, WindowsPlayerImage.FolderRefusalFor(Image("native"), "1.4.0", Image("native"), "1.4.0"));
        // A missing DLL (null) is refused as NotPe, even when the host is managed.
        Assert.Equal(WindowsPlayerImage.NotPe, WindowsPlayerImage.FolderRefusalFor(Image("pe32"), "1.4.0", null, "1.4.0"));
    }

    [Fact]
    public void The_test_pattern_draws_on_present_outputs_and_refuses_absent_ones()
    {
        var spec = TestPatternSpec.Parse((JsonObject)JsonNode.Parse("""
            {"duration_s":30,"outputs":[{"output_key":"edid:a","code":"K7Q2","label":"Left"},{"output_key":"edid:gone","code":"M3","label":"Right"}]}
            """)!);
        // The inventory holds edid:b, which the spec does not name, and edid:a at OS index 1.
        var result = TestPatternResult.For(spec, [new OutputInfo("edid:b", "edid", 0, true, 1920, 1080), new OutputInfo("edid:a", "edid", 1, false, 1920, 1080)]);

        // Only edid:a renders. It is paired with its inventory record (OS index 1) and with its
        // code from the spec. edid:b is neither rendered nor refused.
        Assert.Equal(("edid:a", "K7Q2", 1), (result.Rendered.Single().Info.OutputKey, result.Rendered[0].Output.Code, result.Rendered[0].Info.OsIndex));
        // edid:gone is listed as refused with output_absent in the JSON report.
        Assert.Equal("{\"rendered\":[\"edid:a\"],\"refused\":[{\"output_key\":\"edid:gone\",\"reason\":\"output_absent\"}]}", result.ToJson().ToJsonString());
        // With an empty inventory, the JSON carries a single top-level reason instead of the
        // per-output lists.
        Assert.Equal("output_absent", (string?)TestPatternResult.For(spec, []).ToJson()["reason"]);
    }

    /// <summary>
    /// A square zone of the given side at the origin, so a larger side means a larger area.
    /// </summary>
    private static ZonePlan Zone(string id, int side) => new(id, 0, 0, side, side, 0, id, "web", "contain");

    /// <summary>
    /// A one-second web entry in the given zone.
    /// </summary>
    private static PlaylistEntry Web(string zone) =>
        new("w-" + zone, "web", 1000, new PlaylistAttribution(zone, "cmp_1"), Web: new PlaylistWeb("https://menu.example/"));

    /// <summary>
    /// A video entry in the given zone, with its muted flag.
    /// </summary>
    private static PlaylistEntry Video(string zone, bool muted) =>
        new("v-" + zone, "video", 1000, new PlaylistAttribution(zone, "cmp_1"), new PlaylistAsset(AssetHash, 1, "video/mp4"), new PlaylistVideo(muted));

    [Fact]
    public void The_zone_media_plan_gives_browsers_to_the_largest_zones_and_audio_to_one()
    {
        // The zones that need a browser are the web and video ones, a to e. f holds only an image
        // and is left out, although it is the largest. By side the five rank e 500, b 400, c 300,
        // d 200, a 100. The call without a cap keeps four of them, so a is over the cap.
        ZonePlan[] zones = [Zone("a", 100), Zone("b", 400), Zone("c", 300), Zone("d", 200), Zone("e", 500), Zone("f", 600)];
        PlaylistEntry[] entries = [Web("a"), Video("b", true), Web("c"), Video("d", false), Web("e"),
            new("i-f", "image", 1000, new PlaylistAttribution("f", "cmp_1"), new PlaylistAsset(AssetHash, 1, "image/png"))];

        var plan = ZoneMedia.Plan(zones, entries);
        Assert.Equal(["b", "c", "d", "e"], plan.BrowserZones.OrderBy(z => z));
        Assert.Equal(["a"], plan.OverCapZones);
        // d holds the only unmuted video, so its zone carries the audio.
        Assert.Equal("d", plan.AudioZoneId);
        Assert.False(plan.IsMuted("d", new PlaylistVideo(false)));
        // b is muted even for an unmuted entry, because it is not the audio zone.
        Assert.True(plan.IsMuted("b", new PlaylistVideo(false)));
        // With room for three, the unmuted video's zone falls over the bound and nothing is heard.
        Assert.Null(ZoneMedia.Plan(zones, entries, cap: 3).AudioZoneId);
    }

    [Fact]
    public void The_web_failure_guard_retries_advances_and_parks_zones()
    {
        var guard = new ZoneWebFailureGuard();
        // The first failure of a one-entry zone returns both flags false; the second flag is
        // BrowserDisabled.
        Assert.Equal(new ZoneFailureAction(false, false), guard.OnFailure("z1", zoneEntryCount: 1));
        // With three entries in the zone, the first flag is already true on the first failure.
        Assert.Equal(new ZoneFailureAction(true, false), guard.OnFailure("z2", zoneEntryCount: 3));
        guard.OnFailure("z1", 1);
        // Completion clears the count. Without it, the next failure would be the third in a row,
        // and IsDisabled below would be true.
        guard.OnCompleted("z1");
        guard.OnFailure("z1", 1);
        guard.OnFailure("z1", 1);
        Assert.False(guard.IsDisabled("z1"));
        // The third consecutive failure since the completion disables the zone's browser.
        Assert.Equal(new ZoneFailureAction(true, true), guard.OnFailure("z1", 1));
        // A failure to create the browser disables it at once.
        Assert.True(guard.OnFailure("z3", 1, createFailed: true).BrowserDisabled);
        // Reset clears every disabled zone.
        guard.Reset();
        Assert.False(guard.IsDisabled("z1"));
    }
}
