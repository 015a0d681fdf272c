namespace ForgeReplay
{
    /// One down line in the report: when, who, and how it ended.
    internal readonly record struct DownLine(uint TimeMs, int Slot, DownCause Cause, int Grab, ulong EnemyDataId, int Attacker, uint DownMs, bool Rescued, int Reviver, bool Estimated);

    /// <summary>
    /// One session event: its time, its kind, and the player slot it belongs to.
    /// </summary>
    internal readonly record struct SessionLine(uint TimeMs, SessionKind Kind, int Slot);

    /// <summary>A slot's downs by kind of cause: another player, its own explosive, the level,
    /// a fall, and the enemies.</summary>
    internal readonly record struct DownCauses(int FriendlyFire, int SelfInflicted, int Hazard, int Edge, int Enemy);

    /// <summary>One slot's resource figures.</summary>
    internal readonly record struct SlotResources(int AmmoUsed, int NetGiven, int GivenAway, int TakenFromP,
        int AmmoPickedUp, int PackPickupsReceived, int ContainerAmmoTaken, float HealingReceived, int MaxAmmoAdded,
        float InfectionCleansed, float InfectionSpread, int SentriesPlaced, float SentryDamageDealt, int SentryKills, int Foam);

    /// <summary>A report's resource figures, read per slot. Ammo and supplies are summed over their
    /// kinds, healing is in percent of full health, and infection spread is the sum of the rises of
    /// the slot's infection.</summary>
    internal readonly record struct ResourceBook(RunReport Report)
    {
        internal SlotResources OfSlot(int s)
        {
            var r = Report;
            int Sum(int[,] m) => m[s, 0] + m[s, 1] + m[s, 2];
            var infection = r.Infection[s].Values;
            float spread = 0;
            for (int i = 1; i < infection.Count; i++) spread += Math.Max(0, infection[i] - infection[i - 1]);
            return new SlotResources(Sum(r.AmmoUsed), Sum(r.AmmoGained), Sum(r.Gave), Sum(r.Got), r.AmmoPickups[s],
                r.PackPickupsBy[s], r.BoxesBy[s], r.HealedShare[s] * 100f, r.AmmoRestored[s], r.InfectionCleared[s], spread,
                r.SentriesPlaced[s], r.SentryDamage[s], r.SentryKills[s], r.FoamFired[s]);
        }
    }

    internal enum DownCause { Unknown, Bullet, Melee, Explosion, Tongue, Projectile, Fall, Other, Grabbed }

    internal enum SessionKind { Joined, Left, CheckpointReached, CheckpointReloaded, HostChanged, VoiceOn, VoiceOff }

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

        /// <summary>
        /// Enemies killed and damage dealt by players standing in the zone, and the zone its first
        /// visitor came from ((-1, -1, -1) when none).
        /// </summary>
        internal int Enemies;
        internal float Damage;
        internal (int, int, int)? Other;

        internal string Name => "ZONE " + Zone;
    }
}
