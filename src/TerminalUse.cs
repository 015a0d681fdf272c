namespace ForgeReplay;
/// <summary>A player using a terminal: the player slot and the terminal's id.</summary>
internal readonly record struct TerminalUse(uint TimeMs, int Slot, ulong Terminal);
