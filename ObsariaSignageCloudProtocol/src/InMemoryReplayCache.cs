namespace Obsaria.Signage.Cloud.Protocol;

/// <summary>Replay registry with pruning of expired entries. Bounded to 500,000 entries in
/// total and 5,000 per key by default; both limits are configurable.</summary>
public sealed class InMemoryReplayCache : IReplayCache
{
    private readonly TimeProvider _clock;
    private readonly int _maxEntries;
    private readonly int _maxEntriesPerKey;
    private readonly Dictionary<(string KeyId, string Nonce), DateTimeOffset> _seen = new();
    private readonly Dictionary<string, int> _perKey = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    /// <summary>
    /// The limits are used as given and are not range-checked. With maxEntries of 0, every
    /// registration fails as replay_cache_full.
    /// </summary>
    public InMemoryReplayCache(TimeProvider clock, int maxEntries = 500_000, int maxEntriesPerKey = 5_000, bool bootFloor = false)
    {
        _clock = clock;
        _maxEntries = maxEntries;
        _maxEntriesPerKey = maxEntriesPerKey;
        // Anchored at construction (process start), not first use, and truncated to whole
        // seconds so the comparison is precise to the same granularity as the integer
        // issued_at timestamps it's compared against.
        NotBefore = bootFloor
            ? DateTimeOffset.FromUnixTimeSeconds(_clock.GetUtcNow().ToUnixTimeSeconds())
            : DateTimeOffset.MinValue;
    }

    public DateTimeOffset NotBefore { get; }

    public bool TryRegister(string keyId, string nonce, DateTimeOffset expiresAt)
    {
        ArgumentException.ThrowIfNullOrEmpty(keyId);
        ArgumentException.ThrowIfNullOrEmpty(nonce);

        var now = _clock.GetUtcNow();
        lock (_gate)
        {
            // An entry that has expired but not yet been pruned does not block reuse of its nonce.
            // It is overwritten further down without counting again toward the per-key quota.
            if (_seen.TryGetValue((keyId, nonce), out var seenUntil) && seenUntil >= now)
            {
                return false;
            }

            // Prune expired entries once past half capacity. Live entries are never evicted:
            // a full cache or a key over its quota rejects instead, and the per-key quota
            // keeps a single noisy device from filling the cache for every other device.
            if (_seen.Count > _maxEntries / 2)
            {
                Prune(now);
            }

            // Pruning runs a second time only when this key is at its quota, so expired entries
            // are given back before the key is refused.
            var byKey = _perKey.GetValueOrDefault(keyId);
            if (byKey >= _maxEntriesPerKey)
            {
                Prune(now);
                byKey = _perKey.GetValueOrDefault(keyId);
                if (byKey >= _maxEntriesPerKey)
                {
                    throw new ProtocolException("replay_cache_key_quota_exceeded");
                }
            }

            if (_seen.Count >= _maxEntries)
            {
                throw new ProtocolException("replay_cache_full");
            }

            // Re-registering an expired, unpruned nonce replaces its expiry only, which keeps
            // _perKey equal to the live entries per key.
            if (!_seen.ContainsKey((keyId, nonce)))
            {
                _perKey[keyId] = byKey + 1;
            }
            _seen[(keyId, nonce)] = expiresAt;
            return true;
        }
    }

    private void Prune(DateTimeOffset now)
    {
        // ToList takes a snapshot first, because removing entries from a Dictionary while
        // enumerating it throws.
        foreach (var expired in _seen.Where(kv => kv.Value < now).ToList())
        {
            _seen.Remove(expired.Key);
            // Dropping a key's counter when it reaches zero stops _perKey from growing with every
            // key id ever seen.
            if (_perKey.TryGetValue(expired.Key.KeyId, out var count))
            {
                if (count <= 1)
                {
                    _perKey.Remove(expired.Key.KeyId);
                }
                else
                {
                    _perKey[expired.Key.KeyId] = count - 1;
                }
            }
        }
    }
}
