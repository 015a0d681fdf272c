namespace ForgeReplay;

/// <summary>One ping: a player marked a point in the world at a time.</summary>
internal readonly record struct PingMark(uint TimeMs, int Slot, float X, float Y, float Z);
