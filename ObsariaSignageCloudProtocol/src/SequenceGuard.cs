namespace Obsaria.Signage.Cloud.Protocol;

/// <summary>
/// Enforces a per-scope monotonic sequence rule: a sequence GREATER than the high-water is
/// accepted; a sequence EQUAL to the high-water is a redelivery (safe to skip); a LOWER one is a
/// rollback attempt. Thread-safe.</summary>
public sealed class SequenceGuard
{
    private readonly Dictionary<string, long> _highWater = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public enum Outcome { Accepted, DuplicateIgnored, RollbackRejected }

    /// <summary>The highest sequence accepted for a scope (0 if never seen).</summary>
    public long HighWater(string scope)
    {
        // A scope never offered reads as 0, the same value Offer treats as its starting
        // high-water.
        lock (_gate) return _highWater.TryGetValue(scope, out var hw) ? hw : 0;
    }

    public Outcome Offer(string scope, long sequence)
    {
        ArgumentException.ThrowIfNullOrEmpty(scope);
        // The floor of 1 keeps a first sequence from equalling the implicit high-water of 0; the
        // ceiling matches the largest integer StrictJson lets through.
        if (sequence is < 1 or > StrictJson.MaxSafeInteger)
            throw new ProtocolException("sequence_out_of_range");
        lock (_gate)
        {
            var highWater = _highWater.TryGetValue(scope, out var hw) ? hw : 0L;
            // The comparisons run under the same lock as the write, so two threads offering the
            // same sequence cannot both get Accepted.
            if (sequence < highWater) return Outcome.RollbackRejected;
            if (sequence == highWater) return Outcome.DuplicateIgnored;
            _highWater[scope] = sequence;
            return Outcome.Accepted;
        }
    }

    /// <summary>Reset the high-water for a scope, e.g. after an explicit resync.</summary>
    public void ResetTo(string scope, long sequence)
    {
        // No range check is applied here, so a caller can set a high-water that Offer would never
        // accept; resetting to 0 makes the next sequence of 1 or more count as new again.
        lock (_gate) _highWater[scope] = sequence;
    }
}
