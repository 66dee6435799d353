// A plain stand-in for the Obsaria signage cloud, which cannot be had here: just enough of PLAN
// section 3 for the player to enrol, fetch its schedule and assets, send heartbeats and proof of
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
        TrustAnchor.Str(body, "enroll_nonce");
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

/// <summary>The stand-in's state: its keys (anchor, and a server key the anchor endorses in a
/// one-entry keyset), enrolments and devices.</summary>
internal sealed class StandInCloud
{
    private readonly string _dir;
    private readonly IKeySigner _server;
    private readonly JsonArray _keysets;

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
    }

    public string BaseUrl { get; }
    public ConcurrentDictionary<string, Enrolment> Enrolments { get; } = new(StringComparer.Ordinal);
    public DeviceKeys Devices { get; } = new();
    private string DevicesPath => Path.Combine(_dir, "devices.json");

    public Enrolment StartEnrolment(string publicKey, string nonce)
    {
        var e = new Enrolment(Hex(8), RandomCode(), publicKey, nonce);
        Enrolments[e.Id] = e;
        return e;
    }

    /// <summary>Claims a pending enrolment: a new player id, the device known under
    /// "dev-" + player id, and the record with a binding the server key signs.</summary>
    public string Claim(Enrolment e, string? bad)
    {
        string playerId = "p-" + Hex(6), deviceKeyId = "dev-" + playerId;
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
        File.WriteAllText(DevicesPath, all.ToJsonString());
    }

    public static async Task<byte[]> ReadBodyAsync(HttpContext ctx)
    {
        using var buffer = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    public static IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(), "application/json", Encoding.UTF8, status);

    public static IResult Error(int status, string error) => Json(new JsonObject { ["error"] = error }, status);

    private static string Hex(int bytes) => Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(bytes));

    private static string RandomCode() =>
        System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("000000", CultureInfo.InvariantCulture);
}
