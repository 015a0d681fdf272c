namespace ForgeReplay;

internal readonly record struct ItemSpawned(uint TimeMs, uint ItemId, float X, float Y, float Z, uint Mode, ulong Key, bool AtOpen)
{
    internal const uint PickupMode = 2;
    internal bool IsGroundPickup => Mode == PickupMode;
}

// A handler can replace only its own independently-sequenced record.
// Kind and Key already describe that record. Anchor belongs to a pose; Track
// identifies a concurrent animation slot under one bone/asset key.
internal readonly record struct StateKey(ushort Kind, ulong Key, int Track = 0, byte Anchor = 0)
{
    /// <summary>
    /// Deconstruct yields Kind and Key only, yet Track and Anchor still take part in equality.
    /// </summary>
    internal void Deconstruct(out ushort kind, out ulong key) { kind = Kind; key = Key; }
    /// <summary>
    /// A converted tuple always gets Track 0 and Anchor 0.
    /// </summary>
    public static implicit operator StateKey((ushort Kind, ulong Key) key) => new(key.Kind, key.Key);
}
