using System.Text.Json.Nodes;

namespace Obsaria.Signage.Cloud.Protocol;

/// <summary>
/// Wire and message limits (docs/signing.md "Wire and message limits"), one table the softwares
/// share. Exceeding a limit is a transport error, never a player-enforceable policy condition.
/// </summary>
public static class MessageLimits
{
    /// <summary>The minor assumed when a body declares no <c>schema_version</c>.</summary>
    public const string DefaultSchemaVersion = "1.0";

    /// <summary>
    /// Enrolment exchanges are capped as whole messages; they are not envelope types and have no
    /// BodyLimits entry.
    /// </summary>
    public const int EnrollRequest = 4096;
    public const int EnrollRequestResponse = 2048;
    public const int EnrollStatusResponse = 8192;

    // Body caps per message type (decoded-body bound; the envelope header adds EnvelopeHeader).
    private static readonly Dictionary<string, int> BodyLimits = new(StringComparer.Ordinal)
    {
        ["schedule"] = 2 * 1024 * 1024,
        ["command"] = 8 * 1024,
        ["entitlement"] = 16 * 1024,
        ["update_manifest"] = 16 * 1024,
        ["heartbeat"] = 16 * 1024,
        ["proof_of_play_batch"] = 512 * 1024
    };

    // Maximum declared lifetime ("now" to "expires_at") per type; a message outliving its cap
    // is invalid.
    private static readonly Dictionary<string, TimeSpan> MaxLifetimes = new(StringComparer.Ordinal)
    {
        ["schedule"] = TimeSpan.FromDays(7),
        ["command"] = TimeSpan.FromSeconds(300),
        ["entitlement"] = TimeSpan.FromDays(35),
        ["update_manifest"] = TimeSpan.FromDays(120),
        ["heartbeat"] = TimeSpan.FromSeconds(300),
        ["proof_of_play_batch"] = TimeSpan.FromSeconds(300)
    };

    // JSON Schema id bodies of each envelope type validate against (version-1 wire schemas).
    private static readonly Dictionary<string, string> TypeSchemas = new(StringComparer.Ordinal)
    {
        ["schedule"] = "schedule",
        ["command"] = "command",
        ["entitlement"] = "entitlement",
        ["update_manifest"] = "update-manifest",
        ["heartbeat"] = "heartbeat",
        ["proof_of_play_batch"] = "proof-of-play-batch"
    };

    // Schedule body schemas per declared <minor>; "1.0" is the base schedule.json.
    private static readonly Dictionary<string, string> ScheduleSchemas =
        new(StringComparer.Ordinal)
        {
            ["1.0"] = "schedule",
            ["1.1"] = "schedule-1.1"
        };

    // Command body schemas per declared <minor>; "1.0" is the base command.json.
    private static readonly Dictionary<string, string> CommandSchemas =
        new(StringComparer.Ordinal)
        {
            ["1.0"] = "command",
            ["1.1"] = "command-1.1"
        };

    /// <summary>Maximum decoded body length for an envelope type.</summary>
    public static int BodyLimit(string type)
    {
        // Every lookup rejects an unknown type instead of falling back to a default, so a new type
        // must be added to each table.
        if (!BodyLimits.TryGetValue(type, out int limit))
        {
            throw new ProtocolException("unknown_envelope_type");
        }
        return limit;
    }

    /// <summary>Maximum declared lifetime for an envelope type.</summary>
    public static TimeSpan MaxLifetime(string type)
    {
        if (!MaxLifetimes.TryGetValue(type, out TimeSpan limit))
        {
            throw new ProtocolException("unknown_envelope_type");
        }
        return limit;
    }

    /// <summary>The JSON Schema id a decoded body of this type must validate against.</summary>
    public static string BodySchema(string type)
    {
        if (!TypeSchemas.TryGetValue(type, out string? schema))
        {
            throw new ProtocolException("unknown_envelope_type");
        }
        return schema;
    }

    /// <summary>The command body schema of a declared <c>(1.x)</c> minor; unknown minors are
    /// transport errors.</summary>
    public static string CommandSchema(string minor)
    {
        // A null minor falls back to "1.0", the same default DeclaredSchemaVersion returns.
        if (!CommandSchemas.TryGetValue(minor ?? DefaultSchemaVersion, out string? schema))
        {
            throw new ProtocolException("unknown_command_minor");
        }
        return schema;
    }

    /// <summary>The schedule body schema of a declared <c>schedule_version</c> minor; unknown
    /// minors are transport errors.</summary>
    public static string ScheduleSchema(string scheduleVersion)
    {
        // Only minors listed in ScheduleSchemas are accepted; for example, "1.2" throws rather
        // than validating against the 1.1 schema.
        if (!ScheduleSchemas.TryGetValue(scheduleVersion ?? DefaultSchemaVersion, out string? schema))
        {
            throw new ProtocolException("unknown_schedule_minor");
        }
        return schema;
    }

    /// <summary>A body's declared minor tag: its string <c>schema_version</c> member, when
    /// present (both minor-tagged bodies), else the 1.0 default.</summary>
    public static string DeclaredSchemaVersion(JsonNode? body)
    {
        // A missing, non-string or null schema_version all yield the default, so a numeric 1.1 is
        // read as "1.0".
        if (body is JsonObject obj && obj["schema_version"] is JsonValue v
            && v.TryGetValue<string>(out string? minor) && minor is not null)
        {
            return minor;
        }
        return DefaultSchemaVersion;
    }

    /// <summary>The body schema of an envelope by type and body: a known-but-unknown-minor
    /// declared schedule or command body is a transport error.</summary>
    public static string BodySchema(string type, JsonNode? body)
    {
        // The type is checked first, so an unknown type throws unknown_envelope_type before any
        // minor lookup.
        string baseSchema = BodySchema(type);
        if (string.Equals(type, "schedule", StringComparison.Ordinal))
        {
            // Schedule and command bodies choose their schema by declared minor; the other types
            // use one fixed schema.
            return ScheduleSchema(DeclaredSchemaVersion(body));
        }
        if (string.Equals(type, "command", StringComparison.Ordinal))
        {
            return CommandSchema(DeclaredSchemaVersion(body));
        }
        return baseSchema;
    }

    /// <summary>Largest inbound envelope (body plus envelope header).</summary>
    public static int LargestInboundEnvelope => BodyLimits["proof_of_play_batch"] + EnvelopeHeader;

    /// <summary>Largest envelope of any type: the WebSocket message size cap.</summary>
    public static int LargestEnvelopeOfAnyType => BodyLimits.Values.Max() + EnvelopeHeader;

    /// <summary>Maximum envelope length for a type: its body limit plus the envelope header.</summary>
    public static int EnvelopeLimit(string type) => BodyLimit(type) + EnvelopeHeader;

    /// <summary>Maximum envelope header length in bytes (UTF-8, excluding the body bytes).</summary>
    public const int EnvelopeHeader = 1024;

    /// <summary>Maximum HTTP request with no body (status requests carry none).</summary>
    public const int RequestWithoutBody = 1024;

    /// <summary>Maximum declared skew between two signed messages and a verifier clock.</summary>
    public static readonly TimeSpan MaxClockSkew = TimeSpan.FromSeconds(300);
}
