namespace ForgeReplay;

/// <summary>
/// One replay marker: a time in milliseconds, the marker kind
/// (<see cref="MarkerKind"/>), the player slot, and the near player
/// (-1 when none applies).
/// </summary>
internal readonly record struct Marker(uint TimeMs, MarkerKind Kind, int Slot, int Near = -1);

/// <summary>What a marker marks. Kinds up to Revive go on the team lane, so they come first.</summary>
internal enum MarkerKind
{
    Kill, Down, Revive, Door, Alarm, Scan, Reactor, Wave, Terminal, Checkpoint, WorldEvent, Ping, Chat, Note,
}
