/*
 * Decodes recorded replay payloads into typed values by reading fields from a PayloadReader in a
 * fixed order, so every read sequence must match the order the fields were written. The lookup
 * decoders fetch a body from state.Extras by event kind plus a slot, entity, layer key or zero,
 * then read and discard the body's first value. The other decoders take raw payload bytes
 * directly. Several values are stored plus one so that -1 can be recorded, and scaled integers
 * become floats by dividing by 10, 100 or 1000. The records and enums at the end hold decoded
 * lines and table cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ForgeReplay;

/// <summary>Payload decoders for the recorded extras.</summary>
internal static class ReplayExtras
{
    /// <summary>The terminal kinds: a printed line, the terminal's state, and what is typed.</summary>
    internal const ushort TerminalPrint = EventKind.TerminalLine, TerminalState = EventKind.TerminalState, TerminalTyping = EventKind.TerminalInput;

    /// <summary>
    /// Returns false with a default gun when nothing is stored for the slot. Otherwise it reads
    /// five unsigned values and discards the first.
    /// </summary>
    internal static bool Gun(WorldState state, int slot, out PlayerGun gun)
    {
        gun = default;
        if (!state.Extras.TryGetValue((StateKey)(EventKind.PlayerGun, (ulong)slot), out var body)) { return false; }
        var r = PayloadReader.Over(body);
        r.U();
        var clip = (int)r.U();
        var clipSize = (int)r.U();
        var flags = r.U();
        var stamina = (int)r.U();
        // Clip and stamina are stored plus one, so a stored zero decodes to -1. Only bit 0
        // of flags is used.
        gun = new PlayerGun(clip - 1, clipSize, (flags & 1) != 0, stamina - 1);
        return true;
    }

    /// <summary>
    /// Any nonzero stored value counts as aiming, so 1 and 7 both give true.
    /// </summary>
    internal static bool Aim(WorldState state, int slot, out bool aiming)
    {
        aiming = false;
        if (!state.Extras.TryGetValue((StateKey)(EventKind.PlayerAim, (ulong)slot), out var body)) { return false; }
        var r = PayloadReader.Over(body);
        r.U();
        aiming = r.U() != 0;
        return true;
    }

    /// <summary>
    /// The key mixes slot and layer through BodyStates.Key, so each layer of a player has its own
    /// entry. The fields are two signed values, then two unsigned ones.
    /// </summary>
    internal static bool AnimLayer(WorldState state, int slot, int layer, out BodyLayer played)
    {
        played = default;
        if (!state.Extras.TryGetValue((StateKey)(EventKind.PlayerAnimLayer, BodyStates.Key(slot, layer)), out var body)) { return false; }
        var r = PayloadReader.Over(body);
        r.U();
        played = new BodyLayer((int)r.S(), r.S(), (int)r.U(), (int)r.U());
        return true;
    }

    /// <summary>
    /// A missing body and a stored zero both return false, so callers cannot tell "never recorded"
    /// from "not charging".
    /// </summary>
    internal static bool MeleeCharging(WorldState state, int slot)
    {
        if (!state.Extras.TryGetValue((StateKey)(EventKind.MeleeCharge, (ulong)slot), out var body)) { return false; }
        var r = PayloadReader.Over(body);
        r.U();
        return r.U() != 0;
    }

    /// <summary>
    /// Returns false both when no body exists and when the flag is zero. The position is read only
    /// after a nonzero flag, so x, y and z stay 0 in both false cases.
    /// </summary>
    internal static bool Holding(WorldState state, int slot, out float x, out float y, out float z)
    {
        x = y = z = 0;
        if (!state.Extras.TryGetValue((StateKey)(EventKind.InteractHold, (ulong)slot), out var body)) { return false; }
        var r = PayloadReader.Over(body);
        r.U();
        if (r.U() == 0) { return false; }
        (x, y, z) = r.Pos();
        return true;
    }

    /// <summary>
    /// The middle field is stored plus one: a stored 0 becomes -1 and a stored 4 becomes 3.
    /// </summary>
    internal static bool Place(WorldState state, int slot, out PlayerPlace place)
    {
        place = default;
        if (!state.Extras.TryGetValue((StateKey)(EventKind.PlayerPlace, (ulong)slot), out var body)) { return false; }
        var r = PayloadReader.Over(body);
        r.U();
        place = new PlayerPlace((int)r.U(), (int)r.U() - 1, (int)r.U());
        return true;
    }

    /// <summary>
    /// Returns an empty list rather than null when the slot has no body. Layout: booster count,
    /// then per booster an id, uses and effect count, followed by that many id/value pairs. For
    /// example, counts 1 and 2 read one booster carrying two effects.
    /// </summary>
    internal static List<(uint Booster, int Uses, List<(uint Effect, float Value)> Effects)> Boosters(
        WorldState state, int slot)
    {
        var result = new List<(uint, int, List<(uint, float)>)>();
        if (!state.Extras.TryGetValue((StateKey)(EventKind.Boosters, (ulong)slot), out var body)) { return result; }
        var r = PayloadReader.Over(body);
        r.U();
        for (var boosters = r.U(); boosters > 0; boosters--)
        {
            var booster = (uint)r.U();
            var uses = (int)r.U();
            var effects = new List<(uint, float)>();
            // Effect values are signed thousandths, so a stored -250 decodes to -0.25.
            for (var count = r.U(); count > 0; count--) { effects.Add(((uint)r.U(), r.S() / 1000f)); }
            result.Add((booster, uses, effects));
        }
        return result;
    }

    /// <summary>
    /// The final unsigned field is passed through unchanged as the last EnemyMind argument.
    /// </summary>
    internal static bool Mind(WorldState state, int entity, out EnemyMind mind)
    {
        mind = default;
        if (!state.Extras.TryGetValue((StateKey)(EventKind.EnemyMind, (ulong)entity), out var body)) { return false; }
        var r = PayloadReader.Over(body);
        r.U();
        var target = (int)r.U() - 1;
        var flags = r.U();
        // Bits 0 and 1 of flags are independent booleans. The target is stored plus one, so a stored
        // zero becomes -1.
        mind = new EnemyMind(target, (flags & 1) != 0, (flags & 2) != 0, (int)r.U());
        return true;
    }

    /// <summary>
    /// LocalTransition is true only for a stored value of exactly 1, so 2 gives false. Math.Min
    /// clamps each later value before the cast, so oversized numbers saturate at the type's maximum
    /// instead of wrapping.
    /// </summary>
    internal static bool WakeUp(WorldState state, int entity, out (bool LocalTransition, int Cause, uint WakeFromState) wake)
    {
        wake = default;
        if (!state.Extras.TryGetValue((StateKey)(EventKind.WakeUp, (ulong)entity), out var body)) { return false; }
        var r = PayloadReader.Over(body);
        r.U();
        wake = (r.U() == 1, (int)Math.Min(r.U(), int.MaxValue), (uint)Math.Min(r.U(), uint.MaxValue));
        return true;
    }

    /// <summary>
    /// The first field is unsigned thousandths, so 1500 decodes to 1.5. The second field is signed.
    /// </summary>
    internal static bool Look(WorldState state, int entity, out EnemyLook look)
    {
        look = default;
        if (!state.Extras.TryGetValue((StateKey)(EventKind.EnemyLook, (ulong)entity), out var body)) { return false; }
        var r = PayloadReader.Over(body);
        r.U();
        look = new EnemyLook(r.U() / 1000f, (int)r.S(), (int)r.U());
        return true;
    }

    /// <summary>
    /// Unlike the lookup decoders, this keeps the first value as the thrown object's key. The final
    /// field is stored plus one, so 0 becomes -1.
    /// </summary>
    internal static ThrownState Thrown(byte[] payload)
    {
        var r = PayloadReader.Over(payload);
        var key = r.U();
        var phase = (int)r.U();
        var extra = r.U();
        var (x, y, z) = r.Pos();
        return new ThrownState(key, phase, extra, x, y, z, (uint)r.U(), (int)r.U() - 1);
    }

    /// <summary>
    /// Lazily scans every extras entry, decodes each of the Thrown kind, and yields all whose phase
    /// is not 2. The output order follows the dictionary's enumeration order.
    /// </summary>
    internal static IEnumerable<ThrownState> ThrownNow(WorldState state)
    {
        foreach (var (key, body) in state.Extras)
        {
            if (key.Kind != EventKind.Thrown) { continue; }
            var thrown = Thrown(body);
            if (thrown.Phase != 2) { yield return thrown; }
        }
    }

    /// <summary>
    /// Returns null when no light map is stored under key 0. The colours form a jagged array: a
    /// count of outer layers, then a row count per layer, then a byte count per row. Rows may
    /// therefore differ in length.
    /// </summary>
    internal static ZoneLightMap? Lights(WorldState state)
    {
        if (!state.Extras.TryGetValue((StateKey)(EventKind.ZoneLights, 0ul), out var body)) { return null; }
        var r = PayloadReader.Over(body);
        r.U();
        var colours = new byte[r.Count()][][];
        for (var f = 0; f < colours.Length; f++)
        {
            colours[f] = new byte[r.Count()][];
            for (var z = 0; z < colours[f].Length; z++)
            {
                colours[f][z] = new byte[r.Count()];
                // The cast keeps only the low 8 bits, so a stored 300 would become 44.
                for (var x = 0; x < colours[f][z].Length; x++) { colours[f][z][x] = (byte)r.U(); }
            }
        }
        var density = (int)r.U();
        var radius = r.U() / 1000f;
        var (offsetX, offsetY, offsetZ) = r.Pos();
        return new ZoneLightMap(colours, density, radius, offsetX, offsetY, offsetZ);
    }

    /// <summary>
    /// Reads two flags around an integer, then one text, all after the discarded first value.
    /// </summary>
    internal static bool Timer(WorldState state, out TimerShown timer)
    {
        timer = default;
        if (!state.Extras.TryGetValue((StateKey)(EventKind.ObjectiveTimer, 0ul), out var body)) { return false; }
        var r = PayloadReader.Over(body);
        r.U();
        timer = new TimerShown(r.U() != 0, (int)r.U(), r.U() != 0, r.Text());
        return true;
    }

    /// <summary>
    /// The return value is the stored show flag, not whether a body exists. The three texts are
    /// filled even when that flag is false, and stay empty only when nothing is stored.
    /// </summary>
    internal static bool ReactorText(WorldState state, ulong key, out string message, out string before,
        out string after)
    {
        message = before = after = "";
        if (!state.Extras.TryGetValue((StateKey)(EventKind.ReactorText, key), out var body)) { return false; }
        var r = PayloadReader.Over(body);
        r.U();
        var show = r.U() != 0;
        message = r.Text();
        before = r.Text();
        after = r.Text();
        return show;
    }

    /// <summary>
    /// Five unsigned ids follow the leading integer. The last field is stored plus one, so 0
    /// becomes -1.
    /// </summary>
    internal static SaidLine Said(byte[] payload)
    {
        var r = PayloadReader.Over(payload);
        return new SaidLine((int)r.U(), (uint)r.U(), (uint)r.U(), (uint)r.U(), (uint)r.U(), (uint)r.U(),
            (int)r.U() - 1);
    }

    /// <summary>
    /// Density, radius and waitRemaining are hundredths, so 250 becomes 2.5. The five texts come
    /// last, after the position, in the order read.
    /// </summary>
    internal static WorldEventLine WorldEvent(byte[] payload)
    {
        var r = PayloadReader.Over(payload);
        var type = (int)r.U();
        var text = r.U() != 0;
        var state = (int)r.U();
        var wave = (int)r.U();
        var maxWave = (int)r.U();
        var creature = (int)r.U();
        var density = r.U() / 100f;
        var radius = r.U() / 100f;
        var reset = r.U() != 0;
        var cycle = (uint)r.U();
        var elapsed = (uint)r.U();
        var countdown = (uint)r.U();
        var waitRemaining = r.U() / 100f;
        var resetCountdown = (int)r.U();
        var reward = (uint)r.U();
        var (px, py, pz) = r.Pos();
        var parameters = r.Text(); var message = r.Text(); var description = r.Text();
        var warden = r.Text(); var objective = r.Text();
        return new WorldEventLine(type, text, state, wave, maxWave, creature, density, radius, reset, cycle,
            elapsed, countdown, waitRemaining, resetCountdown, reward, px, py, pz,
            parameters, message, description, warden, objective);
    }

    /// <summary>
    /// Distance is stored in tenths, so 35 decodes to 3.5.
    /// </summary>
    internal static (int Delay, float Distance, string Text) Intel(byte[] payload)
    {
        var r = PayloadReader.Over(payload);
        return ((int)r.U(), r.U() / 10f, r.Text());
    }

    /// <summary>
    /// The third field is thousandths, so 2500 becomes 2.5.
    /// </summary>
    internal static TerminalPrint Printed(byte[] payload)
    {
        var r = PayloadReader.Over(payload);
        return new TerminalPrint(r.U(), (int)r.U(), r.U() / 1000f, r.Text());
    }

    internal static (ulong Key, string Line) Typed(byte[] payload)
    {
        var r = PayloadReader.Over(payload);
        return (r.U(), r.Text());
    }

    /// <summary>
    /// The countdown is hundredths, so 1250 decodes to 12.5.
    /// </summary>
    internal static (int Level, float Countdown, float X, float Y, float Z) Beat(byte[] payload)
    {
        var r = PayloadReader.Over(payload);
        var level = (int)r.U();
        var countdown = r.U() / 100f;
        var (x, y, z) = r.Pos();
        return (level, countdown, x, y, z);
    }

    /// <summary>
    /// Skips two values and a whole position before the entity. Dropping any of these reads would
    /// shift every later field. The chain is stored plus one.
    /// </summary>
    internal static (int Entity, int Slot, float X, float Y, float Z, int Chain) AimedProjectile(byte[] payload)
    {
        var r = PayloadReader.Over(payload);
        r.U();
        r.U();
        r.Pos();
        var entity = (int)r.U();
        var slot = (int)r.U();
        var (x, y, z) = r.Pos();
        return (entity, slot, x, y, z, (int)r.U() - 1);
    }
}

/// <summary>
/// Entity defaults to -1 and SpawnMs to 0 when callers omit them.
/// </summary>
internal readonly record struct KillLine(uint TimeMs, int Killer, int Kind, ulong EnemyDataId, int Wielded,
    bool Exact, int Entity = -1, uint SpawnMs = 0);

internal readonly record struct WakeLine(uint TimeMs, int Entity, ulong EnemyDataId, int Waker,
    WakeCause Cause, int Action, int Chain);

/// <summary>
/// Unknown is the zero value, so a default WakeCause is Unknown.
/// </summary>
internal enum WakeCause { Unknown, Noise, Passed, Damage, Sensed, Door, Explosion, Sentry }

internal readonly record struct StatCell(string Text, StatQuality Quality);

/// <summary>
/// Exact is the zero value and thus the default quality of a StatCell.
/// </summary>
internal enum StatQuality { Exact, Estimate, Empty }

internal readonly record struct SlotHolder(bool Filled, string Name, string Loadout, bool Known);
