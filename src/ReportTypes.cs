namespace ForgeReplay
{
    /// One down line in the report: when, who, and how it ended.
    internal readonly record struct DownLine(uint TimeMs, int Slot, DownCause Cause, int Grab, ulong EnemyDataId, int Attacker, uint DownMs, bool Rescued, int Reviver, bool Estimated);

    /// <summary>
    /// One session event: its time, its kind, and the player slot it belongs to.
    /// </summary>
    internal readonly record struct SessionLine(uint TimeMs, SessionKind Kind, int Slot);

    /// Per weapon per player stats.
    internal sealed class WeaponStat
    {
        internal int Slot, Wielded, Shots, Hits, Weak, Backstabs, Kills, AimedShots;
        internal float Damage;
        internal bool Estimated, AimKnown;
    }

    /// One row per enemy type.
    internal sealed class EnemyTypeStat
    {
        internal ulong DataId;
        internal int Appeared, Killed, Escaped, TtkCount, DistCount;
        internal double TtkMs, DistMetres;
        internal float HealthTaken, Overkill;
        /// <summary>
        /// Converts the summed milliseconds to a mean in seconds, or 0 with no samples. For
        /// example, 12000 ms over 4 kills gives 3.0.
        /// </summary>
        internal float MeanTtkSeconds => TtkCount == 0 ? 0 : (float)(TtkMs / TtkCount / 1000.0);
        /// <summary>
        /// Mean distance per sample in metres, or 0 when nothing was measured.
        /// </summary>
        internal float MeanDistance => DistCount == 0 ? 0 : (float)(DistMetres / DistCount);
    }

    /// <summary>
    /// Per-zone stats for one dimension, layer and zone.
    /// </summary>
    internal sealed class ZoneStat
    {
        /// <summary>
        /// OpenedBy stays -1 until a player slot is credited with opening the zone's door, and the
        /// report writes it as is.
        /// </summary>
        internal int Dimension, Layer, Zone, FirstSlot, Occupants, OpenedBy = -1;
        internal uint FirstMs, StayMs, SinceMs;
    }
}
