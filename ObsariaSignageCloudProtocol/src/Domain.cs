namespace Obsaria.Signage.Cloud.Protocol;

/// <summary>
/// Domain separation prefixes for every signed object, built from the key identifiers in
/// docs/signing.md ("Domain separation"). Verification rebuilds the expected prefix from the
/// identifier the verifier asked for: signing material is never accepted under its own name.
/// </summary>
public static class Domain
{
    /// <summary>The cloud transport envelope (every outbound and inbound message).</summary>
    public static readonly byte[] Envelope = "obsaria-signage/v1\n"u8.ToArray();

    /// <summary>Enrollment request signatures (proof of possession).</summary>
    public static readonly byte[] Enroll = "obsaria-signage/v1/enroll\n"u8.ToArray();

    /// <summary>Keyset entries.</summary>
    public static readonly byte[] Keyset = "obsaria-signage/v1/keyset\n"u8.ToArray();

    /// <summary>Signed identity bindings on enrolment responses.</summary>
    public static readonly byte[] Binding = "obsaria-signage/v1/binding\n"u8.ToArray();

    /// <summary>Authenticated content requests (schedule poll, manifest fetch).</summary>
    public static readonly byte[] Request = "obsaria-signage/v1/request\n"u8.ToArray();

    /// <summary>Release manifests.</summary>
    public static readonly byte[] Release = "obsaria-signage/v1/release\n"u8.ToArray();

    /// <summary>
    /// Revocation statements get their own domain, so a revocation signature cannot be replayed as
    /// any other object type.
    /// </summary>
    public static readonly byte[] Revocation = "obsaria-signage/v1/revocation\n"u8.ToArray();

    /// <summary>
    /// Prefix bytes concatenated with the message bytes (docs/signing.md: prefix +
    /// canonical(envelope-minus-signature)).
    /// </summary>
    public static byte[] Prefixed(ReadOnlySpan<byte> prefix, ReadOnlySpan<byte> message)
    {
        // For example, a 28-byte prefix and a 100-byte message give a 128-byte result with the
        // message starting at offset 28.
        byte[] result = new byte[prefix.Length + message.Length];
        prefix.CopyTo(result);
        message.CopyTo(result.AsSpan(prefix.Length));
        return result;
    }
}
