namespace ForgeReplay;

/// <summary>A counter bumps by <paramref name="Amount"/> for the player in <paramref name="Slot"/>.</summary>
internal readonly record struct StatDelta(uint TimeMs, int Slot, StatKind Kind, float Amount, bool Estimated = false);
