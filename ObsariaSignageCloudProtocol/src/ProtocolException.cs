namespace Obsaria.Signage.Cloud.Protocol;

/// <summary>
/// A transport-format rejection: the bytes do not follow the wire specification
/// (docs/signing.md "Transport envelope", docs/status-model.md). The <see cref="Reason"/> is a
/// stable token that transport-level observability and diagnostics record, including limit
/// violations. These are transport errors and never grounds for stopping playback.
/// </summary>
public sealed class ProtocolException : Exception
{
    /// <summary>Creates an exception carrying a spec-normative reason.</summary>
    public ProtocolException(string reason) : base(reason)
    {
    }

    /// <summary>The stable, normative reason (e.g. <c>token_hash_mismatch</c>).</summary>
    public string Reason => Message;
}
