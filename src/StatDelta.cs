namespace ForgeReplay;

/// <summary>A counter bumps by <paramref name="Amount"/> for the player in <paramref name="Slot"/>.</summary>
internal readonly record struct StatDelta(uint TimeMs, int Slot, StatKind Kind, float Amount, bool Estimated = false);

/// <summary>What a delta counts. Values stay below 32: each kind has a bit in a uint.</summary>
internal enum StatKind : byte
{
    Ray, RayHit, BulletHit, Bullet, Melee, Explosion, Taken, Kill, Down, Revive,
    Pack, TakenShare, Rescue, Supplied, Woken, Mine, Dodge, Landed, Weak, Backstab,
}
