namespace Obsaria.Signage.Cloud.Protocol;

/// <summary>Resolves a key id to its public key entry and reports revocation.</summary>
public interface IKeyResolver
{
    /// <summary>
    /// A resolved entry is not cleared for use by itself; revocation is reported separately through
    /// IsRevoked.
    /// </summary>
    PublicKeyEntry Resolve(string keyId);
    bool IsRevoked(string keyId);
}

/// <summary>Per-instance message signing, identified by a key id and its public key.</summary>
public interface IKeySigner
{
    string KeyId { get; }
    string PublicKeyBase64Url { get; }
    byte[] Sign(ReadOnlySpan<byte> message);
}

/// <summary>A bounded, expiring nonce cache used for replay detection.</summary>
public interface IReplayCache
{
    /// <summary>Record a (keyId, nonce) pair and return false when it has been shown recently.</summary>
    bool TryRegister(string keyId, string nonce, DateTimeOffset expiresAt);

    DateTimeOffset NotBefore { get; }
}
