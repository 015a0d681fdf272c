/*
 * Estimates how much damage each hit in a replay dealt to enemies, and tracks per-spawn enemy
 * health readings. EnemyHealthTrack keeps, per entity, one run per spawn with time-ordered health
 * readings and returns the last reading at or before a given time. DamageEstimate buffers raw hits
 * per open enemy as Shot, Swing, Sentry and Blast arrive, with each hit scaled by the Boost tables
 * in force at that moment. Gone closes an enemy and Forget drops it. Finish then weights hits by
 * the Limbs counts, scales gun hits toward the health actually lost, caps the total and emits
 * time-sorted EstimatedHit records.
 */
using System;
using System.Collections.Generic;

namespace ForgeReplay;

/// <summary>
/// Kind is 0 for gun and sentry hits, 1 for melee and 2 for blasts; Wielded is -3 for sentry hits
/// and -2 for blasts.
/// </summary>
readonly record struct EstimatedHit(uint TimeMs, int Slot, int Kind, int Wielded, float Damage);

sealed class EnemyHealthTrack
{
    /// <summary>
    /// Runs are kept in Spawned order; At stops at the first run spawned after the query time, so
    /// spawn times must not decrease.
    /// </summary>
    readonly Dictionary<int, List<Run>> _runs = new();

    internal void Spawned(int entity, uint timeMs)
    {
        if (!_runs.TryGetValue(entity, out var runs)) _runs[entity] = runs = new List<Run>();
        // Starting a new run keeps readings from an earlier life from answering queries about a
        // later one.
        runs.Add(new Run { SpawnMs = timeMs });
    }

    internal void Add(int entity, uint timeMs, float after)
    {
        // Readings that arrive before any spawn for the entity are dropped.
        if (!_runs.TryGetValue(entity, out var runs) || runs.Count == 0) return;
        var readings = runs[^1].Readings;
        // Only non-decreasing times are appended, which keeps the binary search in At valid; an
        // equal time goes after the earlier reading, so At returns the newer one.
        if (readings.Count == 0 || readings[^1].Time <= timeMs)
            readings.Add((timeMs, after));
    }

    /// <summary>
    /// Picks the last run spawned at or before timeMs, then binary-searches for the last reading
    /// with Time &lt;= timeMs; with readings at 100, 200 and 300, a query at 250 returns index 1.
    /// </summary>
    internal bool At(int entity, uint timeMs, out float remaining)
    {
        remaining = 0f;
        if (!_runs.TryGetValue(entity, out var runs)) return false;
        Run? run = null;
        foreach (var candidate in runs)
        {
            if (candidate.SpawnMs > timeMs) break;
            run = candidate;
        }
        if (run is null || run.Readings.Count == 0) return false;

        var lo = 0; var hi = run.Readings.Count - 1; var found = -1;
        while (lo <= hi)
        {
            var mid = (lo + hi) / 2;
            if (run.Readings[mid].Time <= timeMs)
            {
                found = mid;
                lo = mid + 1;
            }
            else hi = mid - 1;
        }
        if (found < 0) return false;
        remaining = run.Readings[found].Remaining;
        return true;
    }

    sealed class Run
    {
        internal uint SpawnMs;
        internal readonly List<(uint Time, float Remaining)> Readings = new();
    }
}

sealed class DamageEstimate
{
    readonly DamageData _data;
    const float BehindFrom = 0.25f;
    const float BackstabFrom = 0.55f;

    /// <summary>
    /// Keys into the Boost tables, plus the wielded codes that select the standard or special
    /// weapon modifier.
    /// </summary>
    const int MeleeDamage = 200;
    const int StandardWeaponDamage = 70;
    const int SpecialWeaponDamage = 71;
    const int SentryGunDamage = 103;
    const int SentryLongRange = 104;
    const int SentryShortRange = 105;
    const int TripMineDamage = 106;
    const int WieldedStandard = 1;
    const int WieldedSpecial = 2;

    internal int[,] Limbs { get; set; } = new int[2, 3];
    /// <summary>
    /// One modifier table per slot; Boosters masks the slot with 3, so only indexes 0 to 3 are
    /// written.
    /// </summary>
    internal Dictionary<int, float>[] Boost { get; set; } = { new(), new(), new(), new() };
    readonly Dictionary<int, Enemy> _open = new();
    readonly List<Enemy> _closed = new();

    internal List<EstimatedHit> Hits { get; } = new();

    internal DamageEstimate(DamageData data)
    {
        _data = data;
    }

    /// <summary>
    /// Reuses an open enemy, but overwrites Data and Full with the latest call's values.
    /// </summary>
    Enemy Of(int entity, ulong data, float full)
    {
        if (!_open.TryGetValue(entity, out var enemy)) _open[entity] = enemy = new Enemy();
        enemy.Data = data;
        enemy.Full = full;
        return enemy;
    }

    internal void Boosters(PayloadReader read)
    {
        var slot = (int)read.U() & 3;
        var table = Boost[slot];
        // A new booster message replaces the slot's modifiers rather than adding to them.
        table.Clear();
        for (var records = read.U(); records > 0; records--)
        {
            // Two values per record are read only to advance the reader.
            read.U();
            read.U();
            for (var count = read.U(); count > 0; count--)
            {
                var persist = (uint)read.U();
                // Values are in thousandths, and each contributes value minus 1 to its modifier:
                // 1.10 and 1.05 sum to 0.15, later applied as 1.15.
                var value = read.S() / 1000f;
                if (_data.Booster?.Invoke(persist) is int modifier)
                    table[modifier] = table.GetValueOrDefault(modifier) + value - 1f;
            }
        }
    }

    /// <summary>
    /// Returns the dot product of the normalized offset with the entity's local z axis rotated by
    /// its quaternion, or -1 for a zero offset or an unknown placement.
    /// </summary>
    internal static float BackDot(WorldState state, int entity, uint timeMs, float dx, float dy, float dz)
    {
        var distance = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        if (distance <= 0f || !state.Place(entity, timeMs, out _, out _, out _, out var cx, out var cy, out var cz, out var cw))
            return -1f;
        return (dx * 2f * (cx * cz + cw * cy) + dy * 2f * (cy * cz - cw * cx) + dz * (1f - 2f * (cx * cx + cy * cy))) / distance;
    }

    /// <summary>
    /// A dot of -1 gives 1, a dot of 0 gives 1.25, and any dot of 0.75 or more gives the maximum of
    /// 2.
    /// </summary>
    static float Behind(float dot) => 1f + Math.Clamp(dot + BehindFrom, 0f, 1f);

    internal void Shot(uint timeMs, int entity, ulong data, float full, int slot, int wielded, ulong gun, float metres, float backDot)
    {
        if (_data.Gun.Invoke(gun) is not GunDamage weapon) return;
        var table = Boost[slot];
        var booster = 1f + table.GetValueOrDefault(weapon.Booster);
        // The boosts add together: a weapon boost of 0.1 and a standard boost of 0.2 give 1.3.
        // Wielded codes other than 1 and 2 look up key -1.
        var growth = booster + table.GetValueOrDefault(wielded switch { WieldedSpecial => SpecialWeaponDamage, WieldedStandard => StandardWeaponDamage, _ => -1 });
        var behind = _data.Enemy.Invoke(data) is { FromBehind: true } ? Behind(backDot) : 1f;
        Of(entity, data, full).Hits.Add(new Hit(timeMs, slot, 0, wielded, weapon.At(metres) * growth * behind, weapon.Precision, false));
    }

    internal void Swing(uint timeMs, int entity, ulong data, float full, int slot, int wielded, int swing, float held, SwingDamage? weapon, float backDot, bool sleeping, bool struck = false)
    {
        // One struck swing makes Finish discard every melee hit that was not struck.
        _struck |= struck;
        // Swings above 1 are ignored; swing 0 uses the light values, and swing 1 blends toward the
        // charged values by melee.Share(held).
        if (swing > 1 || weapon is not SwingDamage melee) return;
        var share = swing == 0 ? 0f : melee.Share(held);
        float Lerp(float light, float charged) => light + (charged - light) * share;

        var table = Boost[slot];
        var damage = Lerp(melee.Light, melee.Charged) * (1f + table.GetValueOrDefault(MeleeDamage));
        if (_data.Enemy.Invoke(data) is { FromBehind: true })
        {
            damage *= Behind(backDot);
            // The backstab factor stacks on top of Behind.
            if (backDot > BackstabFrom) damage *= Lerp(melee.LightBack, melee.ChargedBack);
        }
        if (sleeping) damage *= Lerp(melee.LightSleeper, melee.ChargedSleeper);

        Of(entity, data, full).Hits.Add(new Hit(timeMs, slot, 1, wielded, damage, Lerp(melee.LightPrecision, melee.ChargedPrecision), struck));
    }

    internal void Sentry(uint timeMs, int entity, ulong data, float full, int owner, ulong mode, float metres, float backDot)
    {
        if (_data.SentryGun?.Invoke(mode) is not ulong gunData) return;
        if (_data.Gun.Invoke(gunData) is not GunDamage gun) return;
        var table = Boost[owner];
        var growth = 1f + table.GetValueOrDefault(SentryGunDamage);
        // The long-range boost applies only when SentryLong is positive; otherwise the short-range
        // boost applies within SentryShort.
        if (gun.SentryLong > 0 && metres >= gun.SentryLong) growth *= 1f + table.GetValueOrDefault(SentryLongRange);
        else if (metres <= gun.SentryShort) growth *= 1f + table.GetValueOrDefault(SentryShortRange);

        // Sentry hits get the rear bonus only when the gun pierces.
        var behind = gun.Piercing && _data.Enemy.Invoke(data) is { FromBehind: true } ? Behind(backDot) : 1f;
        Of(entity, data, full).Hits.Add(new Hit(timeMs, owner, 0, -3, gun.At(metres) * growth * behind, gun.Precision, false));
    }

    internal void Blast(uint timeMs, int entity, ulong data, float full, int owner, float metres, float near, float far, float most, float least)
    {
        // With near 2, far 6 and metres 4, furthest is 0.5, so the damage falls midway between
        // most and least.
        var furthest = far > near ? Math.Clamp((metres - near) / (far - near), 0f, 1f) : 0f;
        Of(entity, data, full).Hits.Add(new Hit(timeMs, owner, 2, -2, (most + (least - most) * furthest) * (1f + Boost[owner].GetValueOrDefault(TripMineDamage)), 1f, false));
    }

    internal void Own(int kind, int limb)
    {
        // Out-of-range kinds or limbs are ignored.
        if ((uint)kind <= 1 && limb is >= 0 and <= 2) Limbs[kind, limb]++;
    }

    internal void Gone(int entity, float taken, bool died)
    {
        // Unknown or already closed entities are ignored.
        if (!_open.Remove(entity, out var enemy)) return;
        enemy.Taken = taken;
        enemy.Died = died;
        _closed.Add(enemy);
    }

    internal void Forget(int entity)
    {
        // A forgotten enemy's hits never reach Finish.
        _open.Remove(entity);
    }

    /// <summary>
    /// Averages the limb factors weighted by hit counts. With counts 1, 2 and 1, Weak 3, precision
    /// 1 and Armour 0.5, the result is (1 + 6 + 0.5) / 4 = 1.875.
    /// </summary>
    float Multiplier(in Hit hit, ulong data)
    {
        // Blast hits (kind 2) always get 1.
        var enemy = hit.Kind <= 1 ? _data.Enemy.Invoke(data) : null;
        if (enemy is null) return 1f;
        float head = Limbs[hit.Kind, 0], body = Limbs[hit.Kind, 1], feet = Limbs[hit.Kind, 2];
        var total = head + body + feet;
        return total == 0f ? 1f : (head + body * Math.Max(1f, enemy.Value.Weak * hit.Precision) + feet * enemy.Value.Armour) / total;
    }

    bool _struck;

    internal void Finish()
    {
        // Enemies still open keep Taken 0 and Died false, so their remaining health is Full.
        _closed.AddRange(_open.Values);
        _open.Clear();
        foreach (var enemy in _closed)
        {
            if (_struck) enemy.Hits.RemoveAll(h => h.Kind == 1 && !h.Struck);
            // A non-positive Full means no cap.
            var remaining = enemy.Full > 0f ? Math.Max(0f, enemy.Full - enemy.Taken) : float.MaxValue;
            float fitted = 0f, others = 0f;
            var single = true;
            foreach (var hit in enemy.Hits)
            {
                if (hit.Kind == 0) fitted += hit.Base * Multiplier(hit, enemy.Data);
                else others += hit.Base * Multiplier(hit, enemy.Data);
                single &= hit.Slot == enemy.Hits[0].Slot;
            }
            // Only for a death where every hit came from one slot. With remaining 100, others 20
            // and fitted 40, the correction is 2, so gun hits are scaled to sum to 80.
            var correction = enemy.Died && single && fitted > 0f && fitted + others < remaining && remaining < float.MaxValue ? (remaining - others) / fitted : 1f;
            foreach (var hit in enemy.Hits)
            {
                // Each share is capped by the health left; once that reaches zero, or a hit scores
                // zero, the enemy's later hits are skipped.
                var share = Math.Min(hit.Base * Multiplier(hit, enemy.Data) * (hit.Kind == 0 ? correction : 1f), remaining);
                if (share <= 0f) break;
                remaining -= share;
                Hits.Add(new EstimatedHit(hit.TimeMs, hit.Slot, hit.Kind, hit.Wielded, share));
            }
        }
        _closed.Clear();
        Hits.Sort((a, b) => a.TimeMs.CompareTo(b.TimeMs));
    }

    internal SwingDamage? MeleeOf(string loadout)
    {
        foreach (var line in loadout.Split('\n'))
        {
            // Takes the digits after a fixed marker as an id and returns the first one that
            // resolves to a melee weapon.
            var at = line.IndexOf("\"c\":2,\"v\":", StringComparison.Ordinal);
            if (at < 0) continue;
            var begin = at + "\"c\":2,\"v\":".Length;
            var end = begin; while (end < line.Length && char.IsDigit(line[end])) end++;
            if (uint.TryParse(line.AsSpan(begin, end - begin), out var id) && _data.Swing.Invoke(id) is SwingDamage weapon)
                return weapon;
        }
        return null;
    }

    /// <summary>
    /// Base is the damage before the limb multiplier and the Finish correction.
    /// </summary>
    readonly record struct Hit(uint TimeMs, int Slot, int Kind, int Wielded, float Base, float Precision, bool Struck = false);

    sealed class Enemy
    {
        internal ulong Data;
        internal float Full;
        internal float Taken;
        internal bool Died;
        internal readonly List<Hit> Hits = new();
    }
}
