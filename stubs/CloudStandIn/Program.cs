// A plain stand-in for the Obsaria signage cloud, which cannot be had here: just enough of its
// protocol for the player to enrol, fetch its schedule and assets, send heartbeats and proof of
// play and take commands, plus the operator's portal as /stub/... routes. It listens on 127.0.0.1
// only, keeps no accounts, and keeps its state in memory except its keys, the devices it claimed
// and the last schedule body (in --data, so a restart keeps working).
//
//   dotnet run --project stubs/CloudStandIn -- --port 5080 --data DIR
//
// DIR/trust-anchor.json is the player's --anchor; DIR/assets/ holds the asset files (served by
// their sha256) and DIR/files/ the release payloads an update command names.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Obsaria.Signage.Cloud.Protocol;

var builder = WebApplication.CreateBuilder(args);
int port = int.Parse(builder.Configuration["port"] ?? "5080", CultureInfo.InvariantCulture);
string dataDir = Path.GetFullPath(builder.Configuration["data"] ?? "cloud-standin-data");
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var cloud = new StandInCloud(dataDir, "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture));

app.MapPost("/devices/enroll", async (HttpContext ctx) =>
{
    JsonObject body;
    try
    {
        body = StrictJson.ParseObject(await StandInCloud.ReadBodyAsync(ctx), MessageLimits.EnrollRequest);
        var unsigned = (JsonObject)body.DeepClone();
        unsigned.Remove("signature");
        if (!Ed25519Crypto.VerifyBase64Url(TrustAnchor.Str(body, "public_key"),
                Domain.Prefixed(Domain.Enroll, Jcs.CanonicalBytes(unsigned)), TrustAnchor.Str(body, "signature")))
            throw new ProtocolException("enroll_signature_invalid");
        TrustAnchor.Str(body, "enroll_nonce"); // required: the claim binding is signed over it
    }
    catch (ProtocolException ex)
    {
        return StandInCloud.Error(400, ex.Reason);
    }
    var enrolment = cloud.StartEnrolment(TrustAnchor.Str(body, "public_key"), TrustAnchor.Str(body, "enroll_nonce"));
    return StandInCloud.Json(new JsonObject
    {
        ["enroll_id"] = enrolment.Id,
        ["enroll_code"] = enrolment.Code,
        ["enroll_url"] = cloud.BaseUrl + "/stub/claim/" + enrolment.Code,
    });
});

app.MapGet("/devices/enroll/{id}", (string id) =>
    !cloud.Enrolments.TryGetValue(id, out var e) ? StandInCloud.Error(404, "unknown_enrolment")
    : StandInCloud.Json(e.Claimed ?? new JsonObject { ["status"] = "pending" }));

// The portal's claim. ?bad=nonce signs the binding over another nonce and ?bad=key with a key
// the keyset does not endorse: claims a correct player must refuse.
app.MapPost("/stub/claim/{code}", (string code, string? bad) =>
{
    var e = cloud.Enrolments.Values.FirstOrDefault(x => x.Code == code && x.Claimed is null);
    return e is null ? StandInCloud.Error(404, "unknown_code") : StandInCloud.Json(new JsonObject { ["player_id"] = cloud.Claim(e, bad) });
});

// The player's API under api_base_url: every call signed with the device key (RequestSignature).
app.MapGet("/api/player/schedule", async (HttpContext ctx) =>
{
    var (_, _, refusal) = await cloud.AuthenticateAsync(ctx);
    if (refusal is not null) return refusal;
    if (cloud.Schedule is not { } schedule) return StandInCloud.Error(404, "no_schedule");
    ctx.Response.Headers.ETag = "\"" + schedule.Etag + "\"";
    return ctx.Request.Headers.IfNoneMatch.ToString() == "\"" + schedule.Etag + "\""
        ? Results.StatusCode(304)
        : Results.Bytes(schedule.Envelope, "application/json");
});

app.MapGet("/api/player/assets/{sha256}", async (HttpContext ctx, string sha256) =>
{
    var (_, _, refusal) = await cloud.AuthenticateAsync(ctx);
    if (refusal is not null) return refusal;
    return cloud.AssetPath(sha256) is { } path ? Results.File(path, StandInCloud.MimeOf(path)) : StandInCloud.Error(404, "unknown_asset");
});

app.MapPost("/api/player/heartbeat", async (HttpContext ctx) =>
{
    var (keyId, body, refusal) = await cloud.AuthenticateAsync(ctx);
    if (refusal is not null) return refusal;
    if (cloud.VerifyEnvelope(body, "heartbeat", keyId!) is not { } heartbeat) return StandInCloud.Error(400, "E-PROTOCOL");
    cloud.Record("heartbeats", keyId!, heartbeat);
    foreach (var result in heartbeat["command_results"]!.AsArray()) cloud.Record("command_results", keyId!, result!.AsObject());
    return StandInCloud.Json(new JsonObject { ["schedule_etag"] = cloud.Schedule?.Etag, ["commands"] = cloud.TakeCommands() });
});

app.MapPost("/api/player/proof-of-play", async (HttpContext ctx) =>
{
    var (keyId, body, refusal) = await cloud.AuthenticateAsync(ctx);
    if (refusal is not null) return refusal;
    if (cloud.VerifyEnvelope(body, "proof_of_play_batch", keyId!) is not { } batch) return StandInCloud.Error(400, "E-PROTOCOL");
    foreach (var play in batch["plays"]!.AsArray()) cloud.Record("plays", keyId!, play!.AsObject());
    return Results.NoContent();
});

// The rest of the portal.
app.MapPut("/stub/schedule", async (HttpContext ctx) =>
{
    try
    {
        return StandInCloud.Json(new JsonObject { ["etag"] = cloud.Publish(await StandInCloud.ReadBodyAsync(ctx)) });
    }
    catch (ProtocolException ex)
    {
        return StandInCloud.Error(400, ex.Reason);
    }
});

app.MapPost("/stub/commands", async (HttpContext ctx) =>
{
    try
    {
        var command = StrictJson.ParseObject(await StandInCloud.ReadBodyAsync(ctx), MessageLimits.BodyLimit("command"));
        SchemaRegistry.Validate(MessageLimits.BodySchema("command", command), command);
        cloud.Commands.Enqueue(command);
        return Results.NoContent();
    }
    catch (ProtocolException ex)
    {
        return StandInCloud.Error(400, ex.Reason);
    }
});

app.MapPost("/stub/forget/{playerId}", (string playerId) =>
    cloud.Forget("dev-" + playerId) ? Results.NoContent() : StandInCloud.Error(404, "unknown_player"));

app.MapGet("/stub/log", () => cloud.LogJson());

app.MapGet("/stub/files/{name}", (string name) =>
{
    string path = Path.Combine(dataDir, "files", name);
    return name == Path.GetFileName(name) && File.Exists(path) ? Results.File(path, "application/octet-stream") : StandInCloud.Error(404, "unknown_file");
});

Console.WriteLine($"cloud stand-in on {cloud.BaseUrl}; trust anchor {Path.Combine(dataDir, "trust-anchor.json")}");
app.Run();

/// <summary>One screen's enrolment: pending until the portal claims it.</summary>
internal sealed class Enrolment(string id, string code, string publicKey, string nonce)
{
    public string Id { get; } = id;
    public string Code { get; } = code;
    public string PublicKey { get; } = publicKey;
    public string Nonce { get; } = nonce;
    public JsonObject? Claimed { get; set; }
}

/// <summary>The device keys of claimed screens, as a key resolver for their signatures.</summary>
internal sealed class DeviceKeys : IKeyResolver
{
    public ConcurrentDictionary<string, string> ByKeyId { get; } = new(StringComparer.Ordinal);

    public PublicKeyEntry Resolve(string keyId) =>
        ByKeyId.TryGetValue(keyId, out var key) ? new PublicKeyEntry(keyId, key) : throw new ProtocolException("unknown_key");

    public bool IsRevoked(string keyId) => false;
}

/// <summary>The current schedule: its envelope and the etag of its body.</summary>
internal sealed record PublishedSchedule(string Etag, byte[] Envelope);

/// <summary>The stand-in's state: its keys (anchor, and a server key the anchor endorses in a
/// one-entry keyset), enrolments, devices, the schedule, queued commands and what it received.</summary>
internal sealed class StandInCloud
{
    private readonly string _dir;
    private readonly IKeySigner _server;
    private readonly JsonArray _keysets;
    private readonly InMemoryReplayCache _replay = new(TimeProvider.System, bootFloor: true);
    private readonly JsonObject _log = new() { ["heartbeats"] = new JsonArray(), ["command_results"] = new JsonArray(), ["plays"] = new JsonArray() };
    private readonly ConcurrentDictionary<string, (DateTime Written, string Sha256)> _assetHashes = new(StringComparer.Ordinal);

    public StandInCloud(string dir, string baseUrl)
    {
        _dir = dir;
        BaseUrl = baseUrl;
        Directory.CreateDirectory(dir);
        string keysPath = Path.Combine(dir, "keys.json");
        if (!File.Exists(keysPath))
        {
            File.WriteAllText(keysPath, new JsonObject
            {
                ["anchor_seed"] = Base64Url.Encode(Ed25519Crypto.NewSeed()),
                ["server_seed"] = Base64Url.Encode(Ed25519Crypto.NewSeed()),
            }.ToJsonString());
        }
        var keys = JsonNode.Parse(File.ReadAllText(keysPath))!.AsObject();
        var anchor = new Ed25519KeySigner("anchor-1", Base64Url.Decode(TrustAnchor.Str(keys, "anchor_seed")));
        _server = new Ed25519KeySigner("srv-1", Base64Url.Decode(TrustAnchor.Str(keys, "server_seed")));
        File.WriteAllText(Path.Combine(dir, "trust-anchor.json"),
            new TrustAnchor(anchor.KeyId, anchor.PublicKeyBase64Url).ToJson().ToJsonString());
        _keysets = new JsonArray(Keyset.SignEntry(1, [new PublicKeyEntry(_server.KeyId, _server.PublicKeyBase64Url)], [], anchor));
        if (File.Exists(DevicesPath))
        {
            foreach (var kv in JsonNode.Parse(File.ReadAllText(DevicesPath))!.AsObject())
                Devices.ByKeyId[kv.Key] = kv.Value!.GetValue<string>();
        }
        if (File.Exists(SchedulePath)) Publish(File.ReadAllBytes(SchedulePath));
    }

    public string BaseUrl { get; }
    public ConcurrentDictionary<string, Enrolment> Enrolments { get; } = new(StringComparer.Ordinal);
    public DeviceKeys Devices { get; } = new();
    public PublishedSchedule? Schedule { get; private set; }
    public ConcurrentQueue<JsonObject> Commands { get; } = new();
    private string DevicesPath => Path.Combine(_dir, "devices.json");
    private string SchedulePath => Path.Combine(_dir, "schedule-body.json");

    /// <summary>Signs a schedule body as the schedule envelope served from now on; its etag
    /// follows the body, so signing the same body again after a restart changes nothing.</summary>
    public string Publish(byte[] bodyBytes)
    {
        var body = StrictJson.ParseObject(bodyBytes, MessageLimits.BodyLimit("schedule"));
        SchemaRegistry.Validate(MessageLimits.BodySchema("schedule", body), body);
        var envelope = Envelope.Sign("schedule", body, _server, DateTimeOffset.UtcNow, MessageLimits.MaxLifetime("schedule"));
        Schedule = new PublishedSchedule(Jcs.Sha256Hex(body)[..32], Jcs.CanonicalBytes(envelope));
        File.WriteAllBytes(SchedulePath, bodyBytes);
        return Schedule.Etag;
    }

    /// <summary>The queued commands, each signed as a command envelope, for one heartbeat's answer.</summary>
    public JsonArray TakeCommands()
    {
        var commands = new JsonArray();
        while (Commands.TryDequeue(out var command))
            commands.Add(Envelope.Sign("command", command, _server, DateTimeOffset.UtcNow, MessageLimits.MaxLifetime("command")));
        return commands;
    }

    /// <summary>Checks a player request's signature; the device key id, the body, and the refusal
    /// (401 E-AUTH for a device it does not know or no longer knows) if any.</summary>
    public async Task<(string? KeyId, byte[] Body, IResult? Refusal)> AuthenticateAsync(HttpContext ctx)
    {
        var body = await ReadBodyAsync(ctx);
        var h = ctx.Request.Headers;
        try
        {
            var presented = new RequestSignature.Signed(h[RequestSignature.KeyIdHeader].ToString(), h[RequestSignature.IssuedAtHeader].ToString(),
                h[RequestSignature.NonceHeader].ToString(), h[RequestSignature.BodyHashHeader].ToString(), h[RequestSignature.SignatureHeader].ToString());
            string keyId = RequestSignature.Verify(presented, ctx.Request.Method, ctx.Request.PathBase + ctx.Request.Path,
                ctx.Request.QueryString.Value?.TrimStart('?') ?? "", body, Devices, TimeProvider.System, _replay);
            return (keyId, body, null);
        }
        catch (ProtocolException ex)
        {
            return (null, body, Json(new JsonObject { ["error"] = "E-AUTH", ["reason"] = ex.Reason }, 401));
        }
    }

    /// <summary>A player envelope's body when it verifies and is signed by the calling device, else null.</summary>
    public JsonObject? VerifyEnvelope(byte[] bytes, string type, string keyId)
    {
        try
        {
            var body = Envelope.Verify(bytes, type, Devices, DateTimeOffset.UtcNow);
            return TrustAnchor.Str(JsonNode.Parse(bytes)!.AsObject(), "key_id") == keyId ? body : null;
        }
        catch (ProtocolException)
        {
            return null;
        }
    }

    public void Record(string kind, string keyId, JsonObject entry)
    {
        lock (_log) _log[kind]!.AsArray().Add(new JsonObject { ["player_id"] = keyId["dev-".Length..], ["body"] = entry.DeepClone() });
    }

    public IResult LogJson()
    {
        lock (_log) return Json(_log);
    }

    public bool Forget(string deviceKeyId)
    {
        bool known = Devices.ByKeyId.TryRemove(deviceKeyId, out _);
        SaveDevices();
        return known;
    }

    /// <summary>The file in DATA/assets/ whose content has this sha256.</summary>
    public string? AssetPath(string sha256)
    {
        string dir = Path.Combine(_dir, "assets");
        if (!Directory.Exists(dir)) return null;
        foreach (var path in Directory.EnumerateFiles(dir))
        {
            var written = File.GetLastWriteTimeUtc(path);
            if (!_assetHashes.TryGetValue(path, out var known) || known.Written != written)
            {
                using var stream = File.OpenRead(path);
                known = (written, Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream)));
                _assetHashes[path] = known;
            }
            if (known.Sha256 == sha256) return path;
        }
        return null;
    }

    public static string MimeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".webp" => "image/webp",
        ".mp4" => "video/mp4",
        ".webm" => "video/webm",
        _ => "application/octet-stream",
    };

    public Enrolment StartEnrolment(string publicKey, string nonce)
    {
        var e = new Enrolment(RandomHex(8), RandomCode(), publicKey, nonce);
        Enrolments[e.Id] = e;
        return e;
    }

    /// <summary>Claims a pending enrolment: a new player id, the device known under
    /// "dev-" + player id, and the record with a binding the server key signs.</summary>
    public string Claim(Enrolment e, string? bad)
    {
        string playerId = "p-" + RandomHex(6), deviceKeyId = "dev-" + playerId;
        IKeySigner binder = bad == "key" ? new Ed25519KeySigner("srv-unendorsed", Ed25519Crypto.NewSeed()) : _server;
        string nonce = bad == "nonce" ? Envelope.NewNonce() : e.Nonce;
        e.Claimed = new JsonObject
        {
            ["status"] = "claimed",
            ["player_id"] = playerId,
            ["device_key_id"] = deviceKeyId,
            ["api_base_url"] = BaseUrl,
            ["ws_url"] = "", // the stand-in has no WebSocket channel
            ["keysets"] = _keysets.DeepClone(),
            ["binding"] = new JsonObject
            {
                ["key_id"] = binder.KeyId,
                ["signature"] = Base64Url.Encode(binder.Sign(EnrollBinding.SigningInput(playerId, deviceKeyId, nonce, BaseUrl, ""))),
            },
        };
        Devices.ByKeyId[deviceKeyId] = e.PublicKey;
        SaveDevices();
        return playerId;
    }

    private void SaveDevices()
    {
        var all = new JsonObject();
        foreach (var kv in Devices.ByKeyId) all[kv.Key] = kv.Value;
        lock (Devices) File.WriteAllText(DevicesPath, all.ToJsonString());
    }

    public static async Task<byte[]> ReadBodyAsync(HttpContext ctx)
    {
        using var buffer = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    public static IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(), "application/json", Encoding.UTF8, status);

    public static IResult Error(int status, string error) => Json(new JsonObject { ["error"] = error }, status);

    private static string RandomHex(int bytes) => Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(bytes));

    private static string RandomCode() =>
        System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("000000", CultureInfo.InvariantCulture);
}
