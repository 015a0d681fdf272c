using System.Runtime.CompilerServices;

namespace ForgeReplay;

/// <summary>The "enemies hit" estimate: shots, melee swings and sentry bursts are matched
/// to the nearest enemy body the recorded state places near them, and each body remembers
/// who hit it within a window.</summary>
internal sealed class HitMatch
{
    private readonly int _recorder;
    private readonly List<(uint Ms, int Entity, int Slot, int Kind)> _hits = new();

    /// <summary>The kind of each slot's most recent hit on the body last matched:
    /// 0 a shot, 1 a melee swing, 3 a sentry.</summary>
    internal readonly int[] KindOf = new int[4];

    // How long a melee swing keeps watching for a landing without the weapon's own
    // window, and the body a landing counts at.
    internal const float SwingBody = 0.5f;
    internal const float SwingReach = 3.0f;
    private const uint SwingMs = 400;

    // A sentry's body, cone and range.
    internal const float SentryBody = 1.5f;
    internal const float SentryCone = 0.966f; // about 15 degrees either side of the aim
    internal const float SentryRange = 40f;
    internal const int SentryKind = 3;

    /// <summary>The match's window, and the reach it allows.</summary>
    internal const uint WindowMs = 1500;
    internal const float Reach = 2.5f;

    // When each slot's current charge began, whether one is open, and each slot's last swing.
    private readonly uint[] _charging = new uint[4];
    private readonly bool[] _chargingNow = new bool[4];
    private readonly (uint Ms, int Kind, float Held)[] _lastSwing = new (uint, int, float)[4];

    private readonly List<Watched> _swings = new();

    private sealed class Watched
    {
        internal uint Ms, From, To;
        internal int Slot, Kind;
        internal float Held;
        internal float Reach;
        internal bool Multiple;
        internal readonly List<int> Enemies = new();
    }

    internal HitMatch(int recorderSlot)
    {
        _recorder = recorderSlot;
    }

    internal void Hit(uint timeMs, int entity, int slot, int kind)
    {
        // Hits older than the window are pruned on every add. Match still checks the window
        // itself.
        _hits.RemoveAll(h => h.Ms + WindowMs < timeMs);
        // The slot is masked to 0 to 3 so it always indexes the four-slot arrays.
        _hits.Add((timeMs, entity, slot & 3, kind));
    }

    internal int Shot(uint timeMs, PayloadReader read, WorldState state)
    {
        int slot = (int)read.U() & 3;
        // One value and the first position are read only to move past them; the second position is
        // the point tested.
        read.U();
        read.Pos();
        (float x, float y, float z) = read.Pos();
        // The recorder's own shots are never matched here. Only a shot that struck something (1)
        // with a hit of the ray kind, an enemy, is matched; anything else returns -1.
        if (slot == _recorder || read.U() != 1 || read.U() != TelemetryKinds.Ray) return -1;
        int entity = Nearest(state, timeMs, x, y, z, Reach);
        if (entity >= 0) Hit(timeMs, entity, slot, 0);
        return entity;
    }

    internal void Charge(uint timeMs, int slot, bool charging)
    {
        bool was = _chargingNow[slot];
        _chargingNow[slot] = charging;
        // Only the start of a charge is stamped. A repeated "charging" keeps the first time, and a
        // release just clears the flag.
        if (!charging || was) return;
        _charging[slot] = timeMs;
        // A light swing still watching when a charge begins is dropped.
        _swings.RemoveAll(s => s.Slot == slot && s.Kind == 0);
    }

    /// <summary>One swing released: remembered as this player's last, and watched for
    /// landings over the weapon's own window, or up to 400ms without one.</summary>
    internal void Swung(uint timeMs, int slot, int kind, SwingDamage? weapon)
    {
        // The recorder's swings and any kind past a charged strike are ignored.
        if (slot == _recorder || kind > (int)StrikeKind.Charged) return;
        // Held is seconds from charge start to release: charged at 1000ms and released at 2250ms
        // gives 1.25. A light swing, or a charge with no recorded start, gets float.MaxValue, and
        // a start stamped at 0ms reads as none.
        _lastSwing[slot] = (timeMs, kind,
            kind == (int)StrikeKind.Charged && _charging[slot] != 0
                ? (timeMs - _charging[slot]) / 1000f
                : float.MaxValue);
        // After a direct melee report the swing is still remembered for Struck but no longer
        // watched.
        if (_struck) return;
        (float from, float to) = weapon is { } s
            ? (kind == (int)StrikeKind.Charged ? s.ChargedFrom : s.LightFrom,
               kind == (int)StrikeKind.Charged ? s.ChargedTo : s.LightTo)
            : (0f, 0.4f);
        // Reach is the weapon's reach plus the 0.5m body, so 2.0 gives 2.5m. Without weapon data
        // it is a flat 3.0m.
        _swings.Add(new Watched
        {
            Ms = timeMs,
            From = timeMs + (uint)(from * 1000),
            To = timeMs + (uint)(to * 1000),
            Slot = slot,
            Kind = kind,
            Held = kind == (int)StrikeKind.Charged && _charging[slot] != 0
                ? (timeMs - _charging[slot]) / 1000f
                : float.MaxValue,
            Reach = weapon is { } r ? r.Reach + SwingBody : SwingReach,
            Multiple = weapon is { } m && m.Multiple,
        });
    }

    /// <summary>Watches every live swing against the swinging player's pose at this
    /// millisecond, looking for a body in front of them within reach.</summary>
    internal void Watch(uint timeMs, WorldState state, Action<uint, uint, int, int, float, int> landed)
    {
        if (_struck) { _swings.Clear(); return; }
        // Walked backwards so RemoveAt leaves the indices still to visit in place.
        for (int i = _swings.Count - 1; i >= 0; i--)
        {
            Watched s = _swings[i];
            if (timeMs >= s.From && timeMs <= s.To && state.Place(s.Slot, timeMs,
                    out float px, out float py, out float pz, out float qx, out float qy, out float qz, out float qw))
            {
                // The facing is the rotation's forward axis, flattened to the ground.
                int entity = InFront(state, timeMs, px, py, pz,
                    2f * (qx * qz + qw * qy), 1f - 2f * (qx * qx + qy * qy), s.Reach, s.Enemies);
                if (entity >= 0)
                {
                    Hit(timeMs, entity, s.Slot, 1);
                    // A swing that hits several bodies never counts the same one twice.
                    s.Enemies.Add(entity);
                    landed(s.Ms, timeMs, s.Slot, s.Kind, s.Held, entity);
                    // Setting To to 0 makes the check below remove the swing in this same pass.
                    if (!s.Multiple) s.To = 0; // a swing that hits one body stops watching
                }
            }
            if (timeMs >= s.To) _swings.RemoveAt(i);
        }
    }

    /// <summary>Set once a melee hit has been reported directly; from then on swings are
    /// no longer watched.</summary>
    private bool _struck;

    internal int Struck(uint timeMs, int slot, float x, float y, float z, WorldState state, out int kind, out float held)
    {
        kind = 0;
        held = 0;
        if (slot == _recorder) return -1;
        int entity = Nearest(state, timeMs, x, y, z, Reach);
        if (entity < 0) return -1;
        // The swing is this player's most recent one inside the window, or else the
        // charge they are still holding.
        (uint Ms, int Kind, float Held) last = _lastSwing[slot];
        // A stored time of 0 means no swing yet. A swing outside the window falls back to an open
        // charge, and with neither, kind and held stay 0.
        if (last.Ms != 0 && timeMs - last.Ms <= WindowMs) { kind = last.Kind; held = last.Held; }
        else if (_chargingNow[slot]) { kind = (int)StrikeKind.Charged; held = (timeMs - _charging[slot]) / 1000f; }
        _struck = true;
        // A direct hit is always logged as hit kind 1, whatever the strike kind.
        Hit(timeMs, entity, slot, 1);
        return entity;
    }

    /// <summary>A sentry burst: the nearest body along the aim within range that is either
    /// within the sentry body's radius of the line or inside its cone.</summary>
    internal int Sentry(uint timeMs, int owner, float x, float y, float z,
        float ax, float ay, float az, WorldState state, out float metres)
    {
        int hit = -1;
        metres = float.MaxValue;
        foreach (int entity in state.Enemies.Keys)
        {
            if (!state.Place(entity, timeMs, out float ex, out float ey, out float ez, out _, out _, out _, out _))
                continue;
            float dx = ex - x, dy = ey - y, dz = ez - z;
            // Along is the projection on the aim, and it is metres only if the aim is unit length.
            float along = dx * ax + dy * ay + dz * az;
            // Bodies behind the sentry, beyond range, or no nearer than the best so far are
            // skipped, so the loop ends on the nearest along the aim.
            if (along < 0 || along >= metres || along > SentryRange) continue;
            // The squared distance from the aim line.
            float pdx = dx - ax * along, pdy = dy - ay * along, pdz = dz - az * along;
            float across = pdx * pdx + pdy * pdy + pdz * pdz;
            float dist = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            // A body is kept if it is within 1.5m of the line or inside the cone. For a body 10m
            // away, that means at least 9.66m along the aim.
            if (across > SentryBody * SentryBody && along < SentryCone * dist) continue;
            metres = along;
            hit = entity;
        }
        if (hit >= 0) Hit(timeMs, hit, owner, SentryKind);
        return hit;
    }

    /// <summary>The nearest body no swing has taken yet: inside the reach, and in front of
    /// (px,pz) along its facing.</summary>
    private static int InFront(WorldState state, uint timeMs, float px, float py, float pz,
        float fx, float fz, float reach, List<int> done)
    {
        int best = -1;
        // Starting at the squared reach rules out anything farther. At equal distance the later
        // body wins.
        float bestD = reach * reach;
        foreach (int entity in state.Enemies.Keys)
        {
            if (done.Contains(entity)) continue;
            if (!state.Place(entity, timeMs, out float ex, out float ey, out float ez, out _, out _, out _, out _))
                continue;
            float dx = ex - px, dy = ey - py, dz = ez - pz;
            // Only horizontal distance ranks bodies; height is checked on its own against the
            // reach.
            float d = dx * dx + dz * dz;
            // A negative dot product with the facing means the body is more than 90 degrees off
            // it, behind the player.
            if (d > bestD || dy * dy > reach * reach || dx * fx + dz * fz < 0)
                continue;
            bestD = d;
            best = entity;
        }
        return best;
    }

    /// <summary>The nearest body inside the full reach sphere.</summary>
    private static int Nearest(WorldState state, uint timeMs, float px, float py, float pz, float reach)
    {
        int best = -1;
        float bestD = reach * reach;
        foreach (int entity in state.Enemies.Keys)
        {
            if (!state.Place(entity, timeMs, out float ex, out float ey, out float ez, out _, out _, out _, out _))
                continue;
            float dx = ex - px, dy = ey - py, dz = ez - pz;
            float d = dx * dx + dy * dy + dz * dz;
            if (d > bestD)
                continue;
            bestD = d;
            best = entity;
        }
        return best;
    }

    /// <summary>How many players' shots and swings the body has answered within the
    /// window, with each slot's count and the most recent hitter.</summary>
    internal int Match(uint timeMs, int entity, int[] counts, out int last, out int lastKind)
    {
        // Counts needs at least four entries and is reset here.
        Array.Clear(counts);
        last = -1;
        lastKind = 0;
        int players = 0;
        uint last_time = 0;
        Span<uint> last_kind_time = stackalloc uint[4];
        foreach ((uint Ms, int Entity, int Slot, int Kind) in _hits)
            if (Entity == entity && Ms <= timeMs && Ms + WindowMs >= timeMs)
            {
                // A slot adds to players only on its first hit in the window, so players counts
                // distinct slots.
                if (counts[Slot]++ == 0) players++;
                // KindOf changes only for slots that hit this body; other slots keep values from
                // earlier calls.
                if (Ms >= last_kind_time[Slot]) { last_kind_time[Slot] = Ms; KindOf[Slot] = Kind; }
                // On equal times the hit added later wins.
                if (last < 0 || Ms >= last_time) { last_time = Ms; last = Slot; lastKind = Kind; }
            }
        return players;
    }

    /// <summary>Forgets every hit this body carries.</summary>
    internal void Forget(int entity) => _hits.RemoveAll(h => h.Entity == entity);
}

/// <summary>One host-side hit line, in plain fields.</summary>
internal readonly record struct HostHit(
    ushort Key, int Kind, int Slot, int Limb,
    bool Lethal, bool Behind, uint TakenTenths, uint Gear, uint DistanceCm, uint AgeMs);

/// <summary>One host-side wake line, in plain fields.</summary>
internal readonly record struct HostWake(
    ushort Key, bool Propagated, bool Heard, int Detection, int Player, int Action,
    bool HasPropagator, ushort PropagatorKey, uint AgeMs);

/// <summary>The hit kinds a shot's last field names: 1 terrain, 2 an enemy limb, 3 a player.</summary>
internal static class TelemetryKinds
{
    internal const uint Ray = 2;
}

/// <summary>A melee swing's kind: 0 light, 1 charged, 2 a push.</summary>
internal enum StrikeKind { Light, Charged }
