using System.Text.Json.Nodes;

namespace Obsaria.Signage.Cloud.Protocol;

/// <summary>
/// Offline verification of the claimed-enrollment identity binding and the signing input it
/// is signed over (docs/signing.md "Enrollment identity binding"). The helper verifies a
/// response it receives, so correspondents from other stacks sign and verify independently
/// from this specification.
/// </summary>
public static class EnrollBinding
{
    /// <summary>
    /// The signing input for an identity binding. No signature and no keyset reference are
    /// inside it, so the server may rename the signing key and re-chain the keyset without
    /// invalidating an already-verified claimed record (the record is registry state, not a
    /// message under a keyset).
    /// </summary>
    public static byte[] SigningInput(string playerId, string deviceKeyId,
        string enrollNonce, string apiBaseUrl, string wsUrl)
    {
        // The member set and names are fixed by the specification; JCS canonicalisation orders the
        // keys, so adding, renaming or dropping one changes every signature over it.
        var input = new JsonObject
        {
            ["player_id"] = playerId,
            ["device_key_id"] = deviceKeyId,
            ["enroll_nonce"] = enrollNonce,
            ["api_base_url"] = apiBaseUrl,
            ["ws_url"] = wsUrl
        };
        // The binding prefix keeps a signature made for another purpose (envelope, enroll, keyset)
        // from verifying as a binding over the same bytes.
        return Domain.Prefixed(Domain.Binding, Jcs.CanonicalBytes(input));
    }

    /// <summary>
    /// Verify a <c>claimed</c> enroll-status record against the channel trust anchor.
    /// Returns the identity it establishes. Throws <see cref="ProtocolException"/> otherwise.
    /// This is offline; no retrieval, no preferences, no cache.
    /// </summary>
    /// <param name="ownEnrollNonce">The helper's own <c>enroll_nonce</c>, as sent in <c>POST
    /// /devices/enroll</c>. Placed into the signing input rather than taken from the record, so
    /// a binding captured under one enrolment cannot be replayed under another.</param>
    public static ClaimedIdentity VerifyClaimed(JsonObject claimed, TrustAnchor anchor,
        string ownEnrollNonce)
    {
        ArgumentNullException.ThrowIfNull(claimed);
        // Schema validation runs first, so the field reads below can rely on the record's declared
        // shape.
        SchemaRegistry.Validate("enroll-status-response", claimed);

        if (TrustAnchor.Str(claimed, "status") != "claimed")
        {
            throw new ProtocolException("enroll_not_claimed");
        }

        // The keyset chain must verify against the anchor before any key it lists is trusted for
        // the binding.
        Keyset keyset = Keyset.VerifyChain(claimed["keysets"] as JsonArray
                                           ?? throw new ProtocolException("missing_field:keysets"),
            anchor);

        string playerId = TrustAnchor.Str(claimed, "player_id");
        string deviceKeyId = TrustAnchor.Str(claimed, "device_key_id");
        // device_key_id is derived from player_id, not configured independently.
        if (!string.Equals(deviceKeyId, "dev-" + playerId, StringComparison.Ordinal))
        {
            // Ordinal comparison: case or culture folding would let a differently written key id
            // pass as the derived one.
            throw new ProtocolException("device_key_id_does_not_match_player_id");
        }

        JsonObject binding = claimed["binding"] as JsonObject
                              ?? throw new ProtocolException("missing_field:binding");
        string keyId = TrustAnchor.Str(binding, "key_id");
        // Revocation is checked before the endorsement lookup, so a revoked key is rejected even
        // while it is still listed among the server keys.
        if (keyset.IsRevoked(keyId))
        {
            throw new ProtocolException("binding_key_revoked");
        }

        // Only a key endorsed by the verified keyset may sign the binding; a key id alone is not
        // enough.
        PublicKeyEntry? bindingKey = keyset.ServerKeys.FirstOrDefault(
            k => string.Equals(k.KeyId, keyId, StringComparison.Ordinal));
        if (bindingKey is null)
        {
            throw new ProtocolException("binding_key_not_endorsed_by_keyset");
        }

        // api_base_url and ws_url sit inside the binding input, so present them to the
        // verifier from the signed record rather than re-deriving them from the response.
        string apiBaseUrl = TrustAnchor.Str(claimed, "api_base_url");
        string wsUrl = TrustAnchor.Str(claimed, "ws_url");

        // The signing input uses the caller's own nonce, never a nonce from the record; a binding
        // signed for another enrolment fails here.
        if (!Ed25519Crypto.VerifyBase64Url(bindingKey.PublicKeyBase64Url,
                SigningInput(playerId, deviceKeyId, ownEnrollNonce, apiBaseUrl, wsUrl),
                TrustAnchor.Str(binding, "signature")))
        {
            throw new ProtocolException("binding_signature_invalid");
        }

        // The returned keyset is the one whose chain was verified above, not a copy taken from the
        // response.
        return new ClaimedIdentity(playerId, deviceKeyId, apiBaseUrl, wsUrl, keyset);
    }
}

/// <summary>
/// The identity a binding establishes and the keyset that carried it. The keyset is the new
/// trust context for everything the player signs and for every peer it verifies afterwards.
/// </summary>
public sealed record ClaimedIdentity(string PlayerId, string DeviceKeyId, string ApiBaseUrl,
    string WsUrl, Keyset Keyset);
