namespace ForgeReplay;

/// <summary>Damage dealt or taken, tagged with its kind and the wielded weapon.</summary>
internal readonly record struct DamageLine(
    uint TimeMs, int Slot, int Kind, int Wielded, float Amount,
    bool Estimated, bool WeaponKnown = false);
