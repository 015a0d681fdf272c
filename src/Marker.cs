namespace ForgeReplay;

/// <summary>
/// One replay marker: a time in milliseconds, the marker kind
/// (<see cref="MarkerKind"/>), the player slot, and the near player
/// (-1 when none applies).
/// </summary>
internal readonly record struct Marker(uint TimeMs, MarkerKind Kind, int Slot, int Near = -1);
