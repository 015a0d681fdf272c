namespace ForgeReplay;

using System;
using System.Collections.Generic;

/// <summary>
/// What one client shows a replay viewer, derived from packets and the UPDATE cadence alone: hurts
/// with the hazard behind them, wake-ups with the noise, thrown mines with who laid them, pickups
/// with who gave them, dodges with the target, revives with the reviver. No game code.
/// </summary>
sealed class ClientInference
{
    readonly WorldState _state;
    readonly NoiseRebuild _rebuild;

    // The windows below bound how far an effect may land from its cause.

    internal const uint HurtBeforeMs = 1500;
    internal const uint HurtAfterMs = 100;

    /// <summary>The test runs backward from the wake-up, not forward from the noise.</summary>
    internal const uint WakeBeforeMs = 3000;
    internal const uint WakeAfterMs = 200;
    /// <summary>
    /// Candidates from different players closer together than this are treated as contested.
    /// </summary>
    internal const uint WakeTieMs = 250;

    internal const uint UseWindowMs = 3000;

    internal const uint MineWindowMs = 6000;
    internal const float AttackReach = 3f;

    internal const float ExplosionReach = 8f;

    internal const float ProjectileReach = 15f;
    internal const float MineReach = 6f;
    internal const float ReviveReach = 3f;
    internal const float TongueReach = 3f;

    /// <summary>Smallest health rise, in bytes, read as healing rather than rounding.</summary>
    internal const int PackHealthBytes = 3;

    // The game's own enumerations. UPDATE keeps these raw, so this code reproduces the values it
    // branches on rather than interpreting further; game code is not a dependency of this assembly.
    const int Downed = 7;
    const int GrabbedByTrap = 12, GrabbedByTank = 13, GrabbedByPouncer = 16;
    const int GiveResource = 5, ConsumeResource = 6;
    const int PlaceTripmine = 0;
    const int Sleeping = 1, Awake = 2;

    internal static bool Grabbed(int locomotion) =>
        locomotion is GrabbedByTrap or GrabbedByTank or GrabbedByPouncer;

    internal List<InferredHurt> Hurts { get; } = new();
    internal List<InferredWake> Wakes { get; } = new();
    internal List<InferredMine> Mines { get; } = new();
    internal List<InferredPack> Packs { get; } = new();
    internal List<InferredDodge> Dodges { get; } = new();
    internal List<InferredRevive> Revives { get; } = new();
    internal IReadOnlyList<PlayerAction> Actions => _rebuild.Actions;

    /// <summary>Last health byte per player slot, -1 until first seen.</summary>
    readonly int[] _health = { -1, -1, -1, -1 };
    /// <summary>
    /// In these stamp arrays, 0 means never.
    /// </summary>
    readonly uint[] _lastDropMs = new uint[4];
    readonly uint[] _grabbedMs = new uint[4];
    readonly uint[] _downedMs = new uint[4];
    readonly int[] _infection = { -1, -1, -1, -1 };
    readonly int[,] _ammo = { { -1, -1, -1 }, { -1, -1, -1 }, { -1, -1, -1 }, { -1, -1, -1 } };
    readonly bool[] _healthSeen = new bool[4];

    /// <summary>
    /// Holds the last alertness (state &amp; 3) for each enemy entity.
    /// </summary>
    readonly Dictionary<int, int> _alert = new();
    readonly HashSet<ulong> _mines = new();

    readonly Dictionary<int, ClientInference.Tongue> _tongues = new();

    // Raw events, resolved in order; nothing is emitted until the cadence says it mattered.
    readonly List<Cause> _causes = new();
    readonly List<Noise> _noises = new();
    readonly List<Use> _uses = new();
    readonly List<Place> _places = new();
    readonly List<Drop> _drops = new();
    readonly List<Wakeup> _wakeups = new();

    // Log clock, and how far behind it any entry has arrived.
    uint _maxMs, _slackMs;
    int _causeFrom, _noiseFrom, _actionFrom;
    internal long Checked { get; private set; }

    readonly Func<ulong, Hearing?> _hearingOf;
    readonly List<(uint, int)> _candidates = new();

    internal ClientInference(WorldState state, Func<ulong, Hearing?>? hearingOf = null)
    {
        _state = state;
        _rebuild = new NoiseRebuild(state);
        _hearingOf = hearingOf;
    }

    void At(uint timeMs)
    {
        // Slack only grows, and every window test adds it, so a single late entry widens all later
        // searches.
        if (timeMs < _maxMs) _slackMs = Math.Max(_slackMs, _maxMs - timeMs);
        else _maxMs = timeMs;
    }

    internal bool HealthSeen(int slot) => _healthSeen[slot & 3];

    /// <summary>Health fraction lost to hurts this client showed, in [0,1].</summary>
    internal float TakenFraction(int slot)
    {
        slot &= 3;
        float t = 0f;
        foreach (var h in Hurts) if (h.Slot == slot) t += h.Fraction;
        return t;
    }

    /// <summary>One state sample: health for player slots, alertness for enemies.</summary>
    internal void Sample(uint timeMs, int entity, byte state)
    {
        At(timeMs);
        if (entity < 4)
        {
            int old = _health[entity];
            _health[entity] = state;
            _healthSeen[entity] = true;
            // The first sample is a baseline only, since with no earlier value neither a drop nor
            // a gain can be measured.
            if (old < 0) return;

            // A drop is only stored here and is settled at Finish. A rise of at least
            // PackHealthBytes is a gain unless it falls within ReviveHealthMs of the last Downed;
            // for example, 70 to 72 is ignored and 70 to 73 gives 3/127.
            if (state < old)
            {
                bool placed = Where(entity, out float x, out float y, out float z);
                // Health bytes are scaled by 127, so 100 to 73 is 27/127, about 0.21.
                _drops.Add(new Drop(timeMs, entity, (old - state) / 127f, placed, x, y, z));
                _lastDropMs[entity] = timeMs;
            }
            else if (state - old >= PackHealthBytes &&
                     (_downedMs[entity] == 0 ||
                      timeMs - _downedMs[entity] > ClientInference.ReviveHealthMs))
            {
                // The heal that comes with a revive is not a pack.
                Gained(timeMs, entity, (state - old) / 127f, 0, 0);
            }
            return;
        }

        int alert = state & 3;
        // Only a move from Sleeping to Awake or higher is a wake, so an enemy first seen awake
        // records none.
        if (_alert.TryGetValue(entity, out int was) && was == Sleeping && alert >= Awake) Woke(timeMs, entity);
        _alert[entity] = alert;
    }

    /// <summary>Every packet, in log order.</summary>
    internal void Take(uint timeMs, ushort type, byte[] payload)
    {
        At(timeMs);
        // NoiseRebuild gets its own reader, so this one starts again at the front of the payload.
        _rebuild.Take(timeMs, type, new PayloadReader(payload));
        var r = new PayloadReader(payload);
        switch (type)
        {
            case PuppetWorld.EnemyGone:
                {
                    int entity = (int)r.U();
                    // Gone: it alerts nothing, and its replacement takes the id.
                    _alert.Remove(entity);
                    _tongues.Remove(entity);
                    break;
                }
            case PuppetWorld.PlayerStatus:
                {
                    int slot = (int)(r.U() & 3);
                    int locomotion = (int)r.U();
                    r.U();                                       // wielded slot
                    int infection = (int)r.U();
                    // The low bit is forced on so a Downed at time 0 still reads as set; this
                    // shifts the stamp by at most 1 ms.
                    if (locomotion == Downed) _downedMs[slot] = timeMs | 1;   // 0 is unset
                    int gained = 0;
                    for (int i = 0; i < 3; i++)
                    {
                        int ammo = (int)r.U();
                        // Rises are summed over the three ammo slots. The first reading of each
                        // slot, held at -1 until then, is a baseline only.
                        if (_ammo[slot, i] >= 0 && ammo > _ammo[slot, i]) gained += ammo - _ammo[slot, i];
                        _ammo[slot, i] = ammo;
                    }
                    // A fall in infection counts as a gain of the amount it fell.
                    int infected = _infection[slot] >= 0 && infection < _infection[slot]
                        ? _infection[slot] - infection : 0;
                    _infection[slot] = infection;
                    if (Grabbed(locomotion)) _grabbedMs[slot] = timeMs;
                    if (gained > 0 || infected > 0) Gained(timeMs, slot, 0, gained, infected);
                    break;
                }
            case PuppetWorld.Tongue:
                {
                    int entity = (int)r.U();
                    ulong state = r.U();          // 2 launched, 0 attack out, 1 drawn back in
                    var (lx, ly, lz) = r.Pos();
                    if (state == 0)
                    {
                        _causes.Add(new Cause(timeMs, HurtSource.Tongue, entity, lx, ly, lz));
                        // The target field is stored one lower, so an encoded 0 becomes -1.
                        int target = (int)r.U() - 1;
                        _tongues[entity] = new Tongue(timeMs, entity, lx, ly, lz, target, target >= 0);
                    }
                    else if (state == 1)
                        Retracted(timeMs, entity);
                    break;
                }
            case PuppetWorld.Projectile:
                // Only kind 0 is recorded as a hurt cause.
                if (r.U() != 0) break;                  // projectile only
                r.U();                                  // id
                {
                    var (x, y, z) = r.Pos();
                    _causes.Add(new Cause(timeMs, HurtSource.Projectile, -1, x, y, z));
                }
                break;
            case PuppetWorld.Explosion:
                r.U(); // kind, 1 for foam; unused

                (var px, var py, var pz) = r.Pos();
                _causes.Add(new Cause(timeMs, HurtSource.Explosion, -1, px, py, pz));
                break;
            case PuppetWorld.Noise:
                {
                    ulong slot = r.U();
                    r.U();                              // noise type
                    var (nx, ny, nz) = r.Pos();
                    // Slots above 3 become -1, which still counts as a wake candidate but names no
                    // player. The radius arrives in tenths, so 75 becomes 7.5.
                    _noises.Add(new Noise(timeMs, slot > 3 ? -1 : (int)slot, nx, ny, nz, r.U() / 10f));
                    break;
                }
            case PuppetWorld.Interaction:
                {
                    int slot = (int)(r.U() & 3);
                    int kind = (int)r.U();
                    // Places and uses are kept for the whole log, and MineOwner and Gained filter
                    // them by time.
                    if (kind == PlaceTripmine) _places.Add(new Place(timeMs, slot));
                    else if (kind is GiveResource or ConsumeResource) _uses.Add(new Use(timeMs, slot, kind));
                    break;
                }
            case PuppetWorld.Mine:
                {
                    ulong node = r.U();
                    ulong release = r.U();
                    r.U();                              // owner slot plus one
                    var (x, y, z) = r.Pos();
                    // The set reports each node once; later release-0 syncs of the same node are
                    // ignored.
                    if (release == 0 && _mines.Add(node))
                        Mines.Add(new InferredMine(timeMs, node, MineOwner(timeMs, x, y, z)));
                    break;
                }
            case PuppetWorld.Revive:
                {
                    int downed = (int)(r.U() & 3);
                    // Positions are those at the moment the revive packet arrives.
                    Revives.Add(new InferredRevive(timeMs, downed, Reviver(downed)));
                    break;
                }
            case PuppetWorld.EnemyAttack:
                {
                    int entity = (int)r.U();
                    r.U();
                    r.U();
                    var (x, y, z) = r.Pos();
                    _causes.Add(new Cause(timeMs, HurtSource.EnemyAttack, entity, x, y, z));
                    break;
                }
        }
    }

    /// <summary>End of log. Resolves every gated sample against everything recorded around it.</summary>
    internal void Finish()
    {
        // The cursors assume settlement in time order, and they are reset afterwards so a later
        // Finish starts from the front.
        foreach (var d in _drops) Hurts.Add(Settle(d));
        _drops.Clear();
        foreach (var w in _wakeups) Wakes.Add(Settle(w));
        _wakeups.Clear();
        _causes.Clear();
        _noises.Clear();
        _causeFrom = _noiseFrom = _actionFrom = 0;
    }

    // The log is not guaranteed time-ordered, so the cursor only skips entries that are too old even
    // allowing for the largest lateness seen.
    int From<T>(List<T> list, Func<T, uint> time, ref int from, uint timeMs, uint before)
    {
        while (from < list.Count && (ulong)time(list[from]) + before + _slackMs < timeMs) from++;
        return from;
    }

    /// <summary>
    /// The widening to ulong keeps timeMs + after + slack from wrapping past uint.MaxValue.
    /// </summary>
    bool Past(uint entryMs, uint timeMs, uint after) => entryMs > (ulong)timeMs + after + _slackMs;

    /// <summary>Where this client's last UPDATE put them, for the window tests.</summary>
    bool Where(int entity, out float x, out float y, out float z)
    {
        ref var p = ref _state.Poses[entity];
        x = p.X;
        y = p.Y;
        z = p.Z;
        return p.Present;
    }

    readonly record struct Cause(uint TimeMs, HurtSource Source, int Entity, float X, float Y, float Z);

    readonly record struct Noise(uint TimeMs, int Slot, float X, float Y, float Z, float Radius);

    readonly record struct Use(uint TimeMs, int User, int Kind);

    readonly record struct Place(uint TimeMs, int Slot);

    readonly record struct Tongue(uint TimeMs, int Entity, float X, float Y, float Z, int Target,
        bool TargetRecorded);

    readonly record struct Drop(uint TimeMs, int Slot, float Fraction, bool Placed, float X, float Y, float Z);

    readonly record struct Wakeup(uint TimeMs, int Entity, bool Placed, float X, float Y, float Z,
        Hearing? Hearing, int Runners);

    static float Squared(float ax, float ay, float az, float bx, float by, float bz) =>
        (ax - bx) * (ax - bx) + (ay - by) * (ay - by) + (az - bz) * (az - bz);

    /// <summary>The nearest hazard to this client's copy of the victim within the window, at most
    /// <see cref="HurtBeforeMs"/> before and <see cref="HurtAfterMs"/> after.</summary>
    InferredHurt Settle(Drop drop)
    {
        HurtSource source = HurtSource.Unknown;
        int cause = -1;
        if (drop.Placed)
        {
            float best = float.MaxValue;
            for (int i = From(_causes, c => c.TimeMs, ref _causeFrom, drop.TimeMs,
                     ClientInference.HurtBeforeMs); i < _causes.Count; i++)
            {
                var c = _causes[i];
                if (Past(c.TimeMs, drop.TimeMs, ClientInference.HurtAfterMs)) break;
                Checked++;

                // The cursor and Past both allow for slack, so this exact test is what keeps out
                // entries outside the true window.
                if (c.TimeMs + ClientInference.HurtBeforeMs < drop.TimeMs || c.TimeMs > drop.TimeMs +
                    ClientInference.HurtAfterMs) continue;
                // Projectiles reach 15 and explosions 8; tongues and enemy attacks use 3.
                float pad = c.Source == HurtSource.Projectile ? ClientInference.ProjectileReach
                    : c.Source == HurtSource.Explosion ? ClientInference.ExplosionReach
                    : ClientInference.AttackReach;

                if (Squared(c.X, c.Y, c.Z, drop.X, drop.Y, drop.Z) > pad * pad) continue;
                // Each millisecond of offset weighs 1000 squared units and reach is at most 15
                // (225 squared units), so time decides and distance only breaks ties at equal
                // offset. For example, causes 20 ms and 21 ms away score at most 20225 against at
                // least 21000.
                float score = Math.Abs((long)drop.TimeMs - c.TimeMs) * 1000f +
                              Squared(c.X, c.Y, c.Z, drop.X, drop.Y, drop.Z);
                if (score < best)
                {
                    best = score;
                    source = c.Source;
                    cause = c.Entity;
                }
            }
        }

        return new InferredHurt(drop.TimeMs, drop.Slot, drop.Fraction, source, cause);
    }

    /// <summary>Records one wake-up with the enemy's hearing and the players running within its
    /// movement range at that moment.</summary>
    void Woke(uint timeMs, int entity)
    {
        bool placed = Where(entity, out float x, out float y, out float z);
        // Hearing is null when the enemy is unknown or no lookup was given.
        var hearing = _state.Enemies.TryGetValue(entity, out var enemy) ? _hearingOf?.Invoke(enemy.Item1) : null;
        // Hearing without a movement range infers no runners.
        int runners = 0;
        // Bit i marks player i; for example, players 0 and 2 give 5.
        if (placed && hearing != null && hearing.Value.Movement > 0f)
            for (int i = 0; i < 4; i++)
                if (_rebuild.Locomotion(i) == Awake && Where(i, out float px, out float py, out float pz) &&
                    Squared(px, py, pz, x, y, z) <= hearing.Value.Movement * hearing.Value.Movement)
                    runners |= 1 << i;
        _wakeups.Add(new Wakeup(timeMs, entity, placed, x, y, z, hearing, runners));
    }

    InferredWake Settle(Wakeup wake)
    {
        if (!wake.Placed) return new InferredWake(wake.TimeMs, wake.Entity, -1, false);

        // Runners already on the field when the wake went out.
        _candidates.Clear();
        for (int i = 0; i < 4; i++)
            if ((wake.Runners & 1 << i) != 0) _candidates.Add((wake.TimeMs, i));

        // Noise emitted around the wake stamp that reached the enemy.
        for (int i = From(_noises, n => n.TimeMs, ref _noiseFrom, wake.TimeMs,
                 ClientInference.WakeBeforeMs); i < _noises.Count; i++)
        {
            var n = _noises[i];
            if (Past(n.TimeMs, wake.TimeMs, ClientInference.WakeAfterMs)) break;
            Checked++;

            if (n.TimeMs + ClientInference.WakeBeforeMs >= wake.TimeMs && n.TimeMs <= wake.TimeMs +
                ClientInference.WakeAfterMs && Squared(n.X, n.Y, n.Z, wake.X, wake.Y, wake.Z) <=
                n.Radius * n.Radius) _candidates.Add((n.TimeMs, n.Slot));
        }

        // Player actions around the wake stamp within the enemy's hearing reach for that action.
        if (wake.Hearing is { } hearing)
        {
            var actions = _rebuild.Actions;
            for (int i = From(actions, a => a.TimeMs, ref _actionFrom,
                     wake.TimeMs, ClientInference.WakeBeforeMs); i < actions.Count; i++)
            {
                var a = actions[i];
                if (Past(a.TimeMs, wake.TimeMs, ClientInference.WakeAfterMs)) break;
                Checked++;

                if (a.TimeMs + ClientInference.WakeBeforeMs < wake.TimeMs ||
                    a.TimeMs > wake.TimeMs + ClientInference.WakeAfterMs) continue;
                float reach = NoiseRebuild.Reach(a.Action, hearing);

                if (reach <= 0 || Squared(a.X, a.Y, a.Z, wake.X, wake.Y, wake.Z) > reach * reach)
                    continue;
                _candidates.Add((a.TimeMs, a.Slot));
            }
        }

        // With no candidate, the wake names no player and is not contested.
        if (_candidates.Count == 0) return new InferredWake(wake.TimeMs, wake.Entity, -1, false);

        // Nearest stamp wins; two different players within the tie window withhold the verdict.
        var best = _candidates[0];
        foreach (var c in _candidates)
            if (Math.Abs((long)wake.TimeMs - c.Item1) < Math.Abs((long)wake.TimeMs - best.Item1)) best = c;
        foreach (var c in _candidates)
            if (c.Item2 != best.Item2 && Math.Abs((long)c.Item1 - best.Item1) <=
                ClientInference.WakeTieMs) return new InferredWake(wake.TimeMs, wake.Entity, -1, true);

        return new InferredWake(wake.TimeMs, wake.Entity, best.Item2, false);
    }

    /// <summary>The latest player to place a mine near the mine's position within the window before
    /// its sync arrived.</summary>
    int MineOwner(uint timeMs, float x, float y, float z)
    {
        int who = -1;
        long when = 0;
        foreach (var p in _places)
        {
            if (p.TimeMs > timeMs || p.TimeMs + ClientInference.MineWindowMs < timeMs) continue;
            // The placer's latest pose is used, not their pose at the time of placing.
            if (!Where(p.Slot, out var px, out var py, out var pz)) continue;
            if (Squared(px, py, pz, x, y, z) > ClientInference.MineReach * ClientInference.MineReach) continue;
            // With equal stamps, the later entry in the list wins.
            if (p.TimeMs < when) continue;          // the later placement wins
            (when, who) = (p.TimeMs, p.Slot);
        }

        return who;
    }

    /// <summary>The nearest standing player to the downed one at the moment of the revive.</summary>
    int Reviver(int downed)
    {
        if (!Where(downed, out var x, out var y, out var z)) return -1;
        int best = -1;
        // Starting from ReviveReach squared caps the search, and because the test is <=, an equal
        // distance goes to the higher slot.
        float bestD = ClientInference.ReviveReach * ClientInference.ReviveReach;
        for (int i = 0; i < 4; i++)
        {
            if (i != downed && _rebuild.Locomotion(i) != Downed &&
                Where(i, out var px, out var py, out var pz))
            {
                float d = Squared(px, py, pz, x, y, z);
                if (d <= bestD) {bestD = d; best = i;}
            }
        }

        return best;
    }

    /// <summary>A gain at the receiver matched to the latest use inside the window behind it: a
    /// ConsumeResource by the receiver, or a GiveResource by someone else.</summary>
    void Gained(uint timeMs, int receiver, float health, int ammo, int infection)
    {
        // The newest use is tried first, and the scan stops at the first use older than
        // UseWindowMs.
        for (int i = _uses.Count - 1; i >= 0; i--)
        {
            var u = _uses[i];
            if (u.TimeMs + ClientInference.UseWindowMs < timeMs) break;
            // A consume must be by the receiver and a give must be by someone else, so a give that
            // lands on the giver is never matched.
            if (!(u.TimeMs <= timeMs && (u.Kind == ConsumeResource) == (u.User == receiver))) continue;
            Packs.Add(new InferredPack(timeMs, u.User, receiver, health, ammo, infection));
            // Each use is removed once matched, so one use credits at most one gain.
            _uses.RemoveAt(i);
            break;
        }
    }

    /// <summary>A finished retraction that neither grabbed nor hurt its target is a dodge. Without a
    /// recorded target the nearest player to the tongue's tip is taken.</summary>
    void Retracted(uint timeMs, int entity)
    {
        if (!_tongues.Remove(entity, out var t)) return;
        int target = t.Target;
        if (!t.TargetRecorded)
        {
            // The nearest player within TongueReach is taken, and because the test is <=, an equal
            // distance goes to the higher slot.
            float best = ClientInference.TongueReach * ClientInference.TongueReach;
            for (int i = 0; i < 4; i++)
            {
                if (Where(i, out var px, out var py, out var pz))
                {
                    float d = Squared(px, py, pz, t.X, t.Y, t.Z);
                    if (d <= best) {best = d; target = i;}
                }
            }
        }

        // With no target in 0..3 there is nothing to call a dodge.
        if (target is < 0 or > 3) return;
        // A grab or health drop stamped at or after the launch means the tongue connected; a stamp
        // of 0 means it never happened.
        bool grabbed = Grabbed(_rebuild.Locomotion(target)) ||
                       _grabbedMs[target] >= t.TimeMs && _grabbedMs[target] != 0;
        if (_lastDropMs[target] >= t.TimeMs && _lastDropMs[target] != 0 || grabbed) return;
        Dodges.Add(new InferredDodge(timeMs, target, t.Entity, t.TargetRecorded));
    }

    /// <summary>How long after going down a health rise is taken as the revive's own heal.</summary>
    const uint ReviveHealthMs = 4000;
}

/// <summary>The packet kinds the inference reads.</summary>
static class PuppetWorld
{
    internal const ushort EnemyGone = EventKind.EnemyGone, PlayerStatus = EventKind.PlayerStatus, Revive = EventKind.Revive,
        Interaction = EventKind.Interact, Mine = EventKind.Mine, Explosion = EventKind.Explosion,
        Tongue = EventKind.Tongue, Projectile = EventKind.Projectile, Noise = EventKind.Noise,
        EnemyAttack = EventKind.EnemyAttack;
}
