namespace ForgeReplay;

/// <summary>One player's counters accumulated up to a cursor (defaults zero, so a never-fired stat reads 0).</summary>
internal sealed class PlayerStats
{
    internal int Rays, RayHits, BulletHits, Kills, Downs, Revives, Packs, Landed, Weak, Backstabs,
        Rescues, Supplied, Woken, Mines, Dodges;
    internal float BulletDamage, MeleeDamage, ExplosionDamage, DamageTaken, TakenShare;
    internal uint EstimatedKinds;   // bit per StatKind, set on the first deduced row
    /// <summary>
    /// Kind values must stay below 32, since C# masks a uint shift count to five bits.
    /// </summary>
    internal bool Estimated(StatKind kind) => (EstimatedKinds & (1u << (byte)kind)) != 0;
}

/// <summary>
/// Replays <see cref="Analysis.Deltas"/> as a cursor moves: <see cref="Advance"/> folds deltas up to the
/// new time into the counters and reports whether anything was added, so the caller re-renders only then.
/// Counting comes from the same file the Stats page reads, so the HUD can never disagree with it - and a
/// stat recorded mid-replay shows the moment the cursor reaches it. A backward cursor restarts the fold.
/// </summary>
internal sealed class StatsClock
{
    private readonly Analysis _analysis;
    private int _next;
    private uint _last;
    internal PlayerStats[] Players { get; private set; } = [new(), new(), new(), new()];

    internal StatsClock(Analysis analysis) => _analysis = analysis;

    internal static void Add(PlayerStats p, StatKind kind, float amount, bool estimated = false)
    {
        // Once set, the flag stays set until a backward step rebuilds the players.
        if (estimated) p.EstimatedKinds |= 1u << (byte)kind;
        switch (kind)
        {
            // Count kinds truncate toward zero, so 2.7 adds 2. Kinds not listed are ignored.
            case StatKind.Ray: p.Rays += (int)amount; break;
            case StatKind.RayHit: p.RayHits += (int)amount; break;
            case StatKind.BulletHit: p.BulletHits += (int)amount; break;
            case StatKind.Bullet: p.BulletDamage += amount; break;
            case StatKind.Melee: p.MeleeDamage += amount; break;
            case StatKind.Explosion: p.ExplosionDamage += amount; break;
            case StatKind.Taken: p.DamageTaken += amount; break;
            case StatKind.Kill: p.Kills += (int)amount; break;
            case StatKind.Down: p.Downs += (int)amount; break;
            case StatKind.Revive: p.Revives += (int)amount; break;
            case StatKind.Pack: p.Packs += (int)amount; break;
            case StatKind.TakenShare: p.TakenShare += amount; break;
            case StatKind.Rescue: p.Rescues += (int)amount; break;
            case StatKind.Supplied: p.Supplied += (int)amount; break;
            case StatKind.Woken: p.Woken += (int)amount; break;
            case StatKind.Mine: p.Mines += (int)amount; break;
            case StatKind.Dodge: p.Dodges += (int)amount; break;
            case StatKind.Landed: p.Landed += (int)amount; break;
            case StatKind.Weak: p.Weak += (int)amount; break;
            case StatKind.Backstab: p.Backstabs += (int)amount; break;
        }
    }

    /// <summary>Fold deltas up to <paramref name="nowMs"/>; true if any counter grew (re-render).</summary>
    internal bool Advance(uint nowMs)
    {
        bool grew = false;
        if (nowMs < _last)                      // stepped backwards: rebuild from the start
        {
            // Replaces the array rather than clearing it, so a reference to the old Players keeps
            // the old totals.
            Players = [new(), new(), new(), new()];
            _next = 0;
            // Counters were reset, so report growth even when no delta falls before the cursor, or
            // the HUD keeps showing the old totals.
            grew = true;
        }
        _last = nowMs;
        var deltas = _analysis.Deltas;
        // Assumes Deltas are sorted by TimeMs. A delta at exactly nowMs is counted, and calling
        // again with the same time does not restart.
        while (_next < deltas.Count && deltas[_next].TimeMs <= nowMs)
        {
            var d = deltas[_next++];
            // Slot must be 0 to 3 or the indexer throws.
            Add(Players[d.Slot], d.Kind, d.Amount, d.Estimated);
            grew = true;
        }
        return grew;
    }
}
