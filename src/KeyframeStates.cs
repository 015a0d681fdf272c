namespace ForgeReplay;

// The frame a seek restores a situation from has to be the situation. Every boundary keyframe is repeated
// from the live table rather than trusted from a list of its own.
internal sealed class KeyframeStates
{
    /// <summary>
    /// Entries are keyed by kind, key, track and anchor together, so the same key on another track
    /// is a separate entry.
    /// </summary>
    private readonly Dictionary<StateKey, byte[]> _live = new Dictionary<StateKey, byte[]>();
    internal int Count { get { return _live.Count; } }

    // Reopening a live state is common: a payload of the same length is copied into the stored one.
    internal void Set(ushort kind, ulong key, ReadOnlySpan<byte> payload, int track = 0, byte anchor = 0)
    {
        StateKey id = new StateKey(kind, key, track, anchor);
        if (EventKind.Ends(kind, payload))
        {
            _live.Remove(id);
            return;
        }
        // A payload of a different length replaces the array instead.
        if (_live.TryGetValue(id, out byte[]? stored) && stored.Length == payload.Length)
        {
            payload.CopyTo(stored);
            return;
        }
        _live[id] = payload.ToArray();
    }

    internal bool Holds(ushort kind, ulong key, ReadOnlySpan<byte> payload, int track = 0, byte anchor = 0)
    {
        // A state that isn't live never matches, whatever the payload.
        return _live.TryGetValue(new StateKey(kind, key, track, anchor), out byte[]? stored) && payload.SequenceEqual(stored);
    }

    // Written in the table's order rather than sorted.
    internal void Write(BlockPipeline pipeline, uint nowMs)
    {
        foreach ((StateKey id, byte[] payload) in _live)
        {
            // Every entry is stamped nowMs. Only the kind and payload are written, not the key,
            // track or anchor.
            pipeline.Event(nowMs, id.Kind, payload);
        }
    }

    internal void Clear() { _live.Clear(); }
}
