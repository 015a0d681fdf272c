using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Agents;
using Enemies;
using ForgeCore;
using Player;
using UnityEngine;

namespace ForgeReplay;

/// <summary>
/// Enemies by entity ID.
///
/// Sampling adapts to what the game says the enemy is doing (see
/// <see cref="ForgeCore.Enemies.Alert"/>). For a while after a slot is
/// marked hot, it keeps at least the awake cadence.
///
/// Position, rotation, health and locomotion state are read through each
/// object's cached native pointer. Death frames come from hooks. Anything
/// the hooks miss is caught on each tracking pass by comparing agent
/// generations and liveness. The recording then closes that entity so it
/// cannot freeze on screen.
/// </summary>
internal static class EnemyRecorder
{
    /// <summary>
    /// Entity ids start here and slot ids start at 0, so entity = slot + FirstEntity. For example,
    /// slot 0 is entity 4.
    /// </summary>
    internal const int FirstEntity = 4;
    internal const int MaxSlots = 1024;

    private const uint HuntingIntervalMs = 50;
    private const uint AwakeIntervalMs = 100;
    private const uint SleepingIntervalMs = 1000;

    // Evaluated once at session start rather than per sample.
    private static bool _engineCalls;

    /// <summary>
    /// Flat per-slot registry. A slot is reused by a different agent after
    /// the old one ends, and entity id is always <c>slot + FirstEntity</c>.
    /// </summary>
    private static readonly EnemyAgent[] Agents = new EnemyAgent[MaxSlots];
    private static readonly nint[] Pointers = new nint[MaxSlots];
    /// <summary>
    /// Copy of ForgeCore.Enemies.Generation(slot) taken at registration. A mismatch means the slot
    /// now holds a different agent.
    /// </summary>
    private static readonly int[] Generations = new int[MaxSlots];
    /// <summary>
    /// Last locomotion state written per slot. -1 forces the next sample to write a state frame,
    /// because real states are 0 to 255.
    /// </summary>
    private static readonly int[] LocomotionStates = new int[MaxSlots];

    // Component objects cached alongside each slot so the sample loop
    // avoids the getter calls.
    private static readonly Transform?[] Transforms = new Transform[MaxSlots];
    private static readonly Dam_EnemyDamageBase?[] Damages = new Dam_EnemyDamageBase[MaxSlots];
    private static readonly EnemyLocomotion?[] Locomotions = new EnemyLocomotion[MaxSlots];

    // Object addresses as integers, for the native reads in the sample loop.
    private static readonly nint[] TransformAt = new nint[MaxSlots];
    private static readonly nint[] DamageAt = new nint[MaxSlots];
    private static readonly nint[] LocomotionAt = new nint[MaxSlots];
    private static readonly nint[] MindAt = new nint[MaxSlots];

    // addr -> entity, filled from ForgeCore.Enemies.Live when tracking.
    private static readonly Dictionary<nint, int> EntityOf = new();

    // Cold-path data cached once per slot.
    private static readonly ulong[] DataIds = new ulong[MaxSlots];
    private static readonly ulong[] HealthTenths = new ulong[MaxSlots];
    private static readonly ulong[] SizeMilli = new ulong[MaxSlots];
    private static readonly int[] Dimensions = new int[MaxSlots];
    private static readonly int[] Seeds = new int[MaxSlots];
    private static readonly float[] MaxHealth = new float[MaxSlots];

    private static readonly uint[] NextMs = new uint[MaxSlots];
    // Per slot: until when a slot keeps at least the awake cadence.
    private static readonly uint[] HotUntil = new uint[MaxSlots];
    // The ForgeCore.Enemies.Version last tracked; -1 forces a re-track.
    private static int _trackedVersion = -1;

    // Mind frames only go out when the hunted-player slot, the tagged and
    // hibernation flags or the glue amount differ from the last write.
    // -1 means "unwritten", which forces a write.
    private static readonly long[] LastMind = new long[MaxSlots];

    // The AI mode last written in a look frame; a change writes the look
    // again.
    private static readonly int[] LastMode = new int[MaxSlots];

    // A slot's mind is cast once per enemy.
    private static readonly Enemies.EnemyAI?[] Minds = new EnemyAI?[MaxSlots];

    // Enemies the hooks saw die, so the gone frame can report the death.
    private static readonly HashSet<nint> Died = new();

    // The hooks may hand over an agent that is already collected.
    internal static void NoteDead(EnemyAgent enemy)
    {
        // The pointer must already map to an entity. Deaths of unrecorded enemies are not kept.
        if (Rec.On && enemy != null && !enemy.WasCollected && EntityOf.ContainsKey(enemy.Pointer))
            Died.Add(enemy.Pointer);
    }

    /// <summary>
    /// Global id → entity for live enemies.
    /// </summary>
    private static readonly Dictionary<ushort, int> EntityOfKey = new();

    // Slot → global id.
    private static readonly ushort[] Keys = new ushort[MaxSlots];

    /// <summary>
    /// Global ids of entities that have ended, with the time they ended.
    /// For <see cref="GoneKeepMs"/> a lookup still resolves to the dead
    /// enemy.
    /// </summary>
    private static readonly Dictionary<ushort, (int Entity, uint At)> GoneKeys = new();

    internal static int EntityOfGlobal(ushort key)
    {
        if (EntityOfKey.TryGetValue(key, out int entity))
            return entity;
        // The unsigned subtraction gives the age in ms, and the id still resolves up to GoneKeepMs
        // after End.
        return GoneKeys.TryGetValue(key, out var gone) && PlayerRecorder.Now - gone.At <= GoneKeepMs ? gone.Entity : -1;
    }

    /// <summary>
    /// Global id for an entity's slot. Returns true only while the slot
    /// holds an agent.
    /// </summary>
    internal static bool KeyOf(int entity, out ushort key)
    {
        var slot = entity - FirstEntity;
        // Casting to uint turns a negative slot into a huge value, so one compare checks both
        // bounds. Out of range gives key 0.
        key = (uint)slot < MaxSlots ? Keys[slot] : (ushort)0;
        return (uint)slot < MaxSlots && Agents[slot] != null;
    }

    internal static void Reset()
    {
        EntityOfKey.Clear();
        GoneKeys.Clear();
        Died.Clear();
        System.Array.Clear(Agents);
        System.Array.Clear(Transforms);
        System.Array.Clear(Damages);
        System.Array.Clear(Locomotions);
        System.Array.Clear(Pointers);
        System.Array.Clear(Generations);
        // -1 instead of 0 so that each enemy's first sample writes its locomotion state, even
        // state 0.
        System.Array.Fill(LocomotionStates, -1);
        EntityOf.Clear();
        System.Array.Clear(Minds);
        // Packed mind cells are never negative, so -1 never matches and the first WriteMind always
        // writes.
        System.Array.Fill(LastMind, -1L);
        _mindCursor = 0;
        System.Array.Clear(TransformAt);
        System.Array.Clear(DamageAt);
        System.Array.Clear(LocomotionAt);
        System.Array.Clear(MindAt);
        System.Array.Clear(NextMs);
        System.Array.Clear(HotUntil);
        _high = 0;
        _trackedVersion = -1;
        // Checked once per session. Every sample then reads _engineCalls.
        _engineCalls = EngineCalls.Prepare(out var reason);
        if (!_engineCalls)
            Plugin.Logger.ErrorOnce("replay-enemy-rotation-call-missing", "The engine's rotation call is missing (" + reason + "); enemy samples read rotations through the slower wrapper.");
    }

    // Marks the enemy's slot hot: the next tick samples it, and the faster
    // cadence holds for HotMs.
    internal static void Hot(EnemyAgent? enemy)
    {
        if (enemy != null && EntityOf.TryGetValue(enemy.Pointer, out var entity)) Hot(entity);
    }

    internal static void Hot(int entity)
    {
        var slot = entity - FirstEntity;
        if ((uint)slot >= MaxSlots) return;
        // NextMs 0 is never later than now, so the next Tick samples this slot.
        NextMs[slot] = 0;
        HotUntil[slot] = PlayerRecorder.Now + HotMs;
    }

    private static uint IntervalOf(EnemyAlert alert, int slot, uint now)
    {
        uint interval = alert == EnemyAlert.Tagged ? HuntingIntervalMs : alert == EnemyAlert.Moving ? AwakeIntervalMs : SleepingIntervalMs;
        if (now < HotUntil[slot]) interval = System.Math.Min(interval, AwakeIntervalMs);
        // A per-slot offset of up to a quarter of the interval spreads samples across ticks.
        // Sleeping slot 3 gets 1000 + 111 % 251 = 1111 ms. Hunting slot 3 gets 50 + 111 % 13 = 57
        // ms.
        return interval + (uint)(slot * 37 % (interval / 4 + 1));
    }

    /// <summary>
    /// Entity id for an enemy. A slot that the tick has not registered yet
    /// is registered on demand. Returns -1 when the enemy is unknown, so
    /// the hook is dropped rather than given a made-up id.
    /// </summary>
    internal static int Entity(EnemyAgent? enemy)
    {
        if (enemy == null) return -1;
        if (EntityOf.TryGetValue(enemy.Pointer, out int entity)) return entity;
        // Track returns at once while ForgeCore.Enemies.Version is unchanged or no pipeline
        // exists, so an unregistered enemy can still give -1.
        Track(PlayerRecorder.Pipeline, PlayerRecorder.Now);
        return EntityOf.TryGetValue(enemy.Pointer, out entity) ? entity : -1;
    }

    internal static void Tick(BlockPipeline pipeline, uint now)
    {
        // Track runs first, so slots that ended this tick are cleared and new ones registered
        // before the sample loop reads them.
        Track(pipeline, now);

        for (int slot = 0; slot < _high; slot++)
        {
            // Ended slots hold a zero pointer. The agent is used only after the GoneAt check
            // passes.
            if (now < NextMs[slot] || NativeObjects.GoneAt(Pointers[slot])) continue;
            SampleOne(pipeline, now, slot, Agents[slot]!);
        }
        // Up to MindsPerTick mind reads, round-robin.
        ReadMinds();
        Hooks.Projectiles.Sample();
    }

    private static void ReadMinds()
    {
        int read = 0;
        try
        {
            // Bounded by _high as well, so each slot is visited at most once per tick. With _high
            // 0 the loop never runs and the modulo never divides by zero.
            for (int i = 0; i < _high && read < MindsPerTick; i++)
            {
                int slot = _mindCursor % _high;
                // The cursor moves before the write, so a slot that throws is passed over next
                // tick rather than blocking the round.
                _mindCursor = (slot + 1) % _high;
                if (NativeObjects.GoneAt(Pointers[slot])) continue;
                WriteMind(slot, Agents[slot]!);
                read++;
            }
        }
        catch (System.Exception e) { Rec.Fail("enemy-mind", e); }
    }

    /// <summary>
    /// Mind slots read per tick, round-robin rather than every slot every
    /// tick.
    /// </summary>
    private const int MindsPerTick = 24;

    private static int _mindCursor;

    // How long an ended entity's global id still resolves.
    private const uint GoneKeepMs = 3000;

    // How long a slot keeps the awake cadence after it is marked hot.
    private const uint HotMs = 2000;

    // The current state enum of the locomotion state machine, or 0 when
    // there is none.
    private static int LocomotionState(int slot)
    {
        nint state = LocomotionAt[slot] == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(LocomotionAt[slot], Fields.State);
        // 0 when there is no locomotion or no current state. The state enum is stored as a byte.
        return state == IntPtr.Zero ? 0 : Marshal.ReadByte(state, Fields.StateEnum);
    }

    private static AgentMode ModeAt(nint mind) => (AgentMode)Marshal.ReadByte(mind, Fields.Mode);

    // Offsets resolve on first use.
    private static class Fields
    {
        internal static readonly int Position = NativeObjects.FieldOffset<Agent>("m_position");
        internal static readonly int Mode = NativeObjects.FieldOffset<AgentAI>("m_mode");
        internal static readonly int Health = NativeObjects.FieldOffset<Dam_SyncedDamageBase>("<Health>k__BackingField");
        internal static readonly int State = NativeObjects.FieldOffset<EnemyLocomotion>("m_currentState");
        internal static readonly int StateEnum = NativeObjects.FieldOffset<ES_Base>("m_stateEnum");
        internal static readonly int Target = NativeObjects.FieldOffset<AgentAI>("m_target");
        internal static readonly int TargetAgent = NativeObjects.FieldOffset<AgentTarget>("m_agent");
    }

    private static nint PointerOf(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? o) => o == null ? IntPtr.Zero : o.Pointer;

    private static float ReadFloat(nint at, int offset) => BitConverter.Int32BitsToSingle(Marshal.ReadInt32(at, offset));

    /// <summary>
    /// The player the AI is targeting, as slot+1. Returns 0 for no target
    /// or a target that is not a player.
    /// </summary>
    private static int HuntedSlot(EnemyAI? ai, nint aiAt)
    {
        if (ai == null) return 0;
        // The target's agent is read by offset and resolved through
        // PlayerRecorder's map. The managed target is the fallback.
        nint target = Marshal.ReadIntPtr(aiAt, Fields.Target);
        nint agent = target == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(target, Fields.TargetAgent);
        if (agent == IntPtr.Zero) return 0;
        int slot = PlayerRecorder.SlotOfAgent(agent);
        // Player slots are sent as slot+1, which keeps 0 free for "no player". The managed lookup
        // below is used only when PlayerRecorder's map misses.
        if (slot >= 0) return slot + 1;
        var player = ai.Target?.m_agent?.TryCast<PlayerAgent>();
        return NativeObjects.Gone(player) ? 0 : player!.PlayerSlotIndex + 1;
    }

    private static int _high; // exclusive bound on slots ever used

    /// <summary>
    /// Keyframe of every registered enemy: spawn, look, mind and one
    /// sample.
    /// </summary>
    internal static void Full(BlockPipeline pipeline, uint now)
    {
        try
        {
            for (int slot = 0; slot < _high; slot++)
            {
                var enemy = Agents[slot];
                // Any exception in the loop ends the whole keyframe pass, and Rec.Fail reports it.
                if (NativeObjects.Gone(enemy)) continue;
                WriteSpawn(slot, enemy!);
                // Force a locomotion frame: a stopped enemy would
                // otherwise never write one.
                LocomotionStates[slot] = -1;
                // Likewise force a mind frame.
                LastMind[slot] = -1;
                WriteMind(slot, enemy!);
                SampleOne(pipeline, now, slot, enemy!);
            }
        }
        catch (System.Exception e) { Rec.Fail("enemy-keyframe", e); }
    }

    private static void Track(BlockPipeline? pipeline, uint now)
    {
        if (pipeline == null || ForgeCore.Enemies.Version == _trackedVersion) return;
        _trackedVersion = ForgeCore.Enemies.Version;
        ReadOnlySpan<EnemyAgent> live = ForgeCore.Enemies.Live;
        // Enemies past MaxSlots are not recorded. The warning below reports this.
        int n = System.Math.Min(live.Length, MaxSlots);

        // Loop up to the high-water slot rather than n. A slot that is
        // vacated without a replacement still has to emit its gone frame.
        for (int end = System.Math.Max(n, _high), slot = 0; slot < end; slot++)
        {
            EnemyAgent? fresh = slot < n ? live[slot] : null;
            EnemyAgent? stale = Agents[slot];

            // Close the slot if it changed hands, its occupant is gone,
            // or its occupant died.
            if (stale != null && (NativeObjects.Gone(fresh) || ForgeCore.Enemies.Generation(slot) != Generations[slot] || !Alive(stale)))
                End(pipeline, slot, stale);

            if (NativeObjects.Gone(fresh) || Agents[slot] != null) continue;

            // Not alive yet: leave the slot empty and track again on the
            // next tick.
            if (!Alive(fresh!)) { _trackedVersion = -1; continue; }
            // Clears any death mark left on this pointer, so the new occupant is not reported dead
            // when it ends.
            Died.Remove(fresh!.Pointer);
            Agents[slot] = fresh;
            Pointers[slot] = fresh.Pointer;
            Transforms[slot] = fresh.transform;
            Damages[slot] = fresh.Damage;
            Locomotions[slot] = fresh.Locomotion;
            Generations[slot] = ForgeCore.Enemies.Generation(slot);
            LocomotionStates[slot] = -1;
            Minds[slot] = fresh.AI;
            TransformAt[slot] = PointerOf(Transforms[slot]);
            DamageAt[slot] = PointerOf(Damages[slot]);
            LocomotionAt[slot] = PointerOf(Locomotions[slot]);
            MindAt[slot] = PointerOf(Minds[slot]);
            DataIds[slot] = fresh.EnemyDataID;
            Dimensions[slot] = (int)fresh.DimensionIndex;
            MaxHealth[slot] = ((Dam_SyncedDamageBase)Damages[slot])?.HealthMax ?? 0f;
            // Max health in tenths, floored at 0. For example, 87.5 becomes 875.
            HealthTenths[slot] = (ulong)System.Math.Max(0, (int)System.Math.Round(MaxHealth[slot] * 10f));
            // Size in thousandths. For example, a multiplier of 1.25 becomes 1250.
            SizeMilli[slot] = (ulong)UnityEngine.Mathf.Max(0, UnityEngine.Mathf.RoundToInt(fresh.SizeMultiplier * 1000f));
            Seeds[slot] = fresh.Seed;
            EntityOf[fresh.Pointer] = FirstEntity + slot;
            Keys[slot] = fresh.GlobalID;
            EntityOfKey[Keys[slot]] = FirstEntity + slot;
            _high = System.Math.Max(_high, slot + 1);
            WriteSpawn(slot, fresh);
            LastMind[slot] = -1;
            // A mind failure is caught here so the registration still gets its sample and the
            // track loop goes on.
            try { WriteMind(slot, fresh); } catch (System.Exception e) { Rec.Fail("enemy-mind", e); }
            SampleOne(pipeline, now, slot, fresh);
        }

        if (live.Length > MaxSlots)
            Plugin.Logger.ErrorOnce("replay-enemy-slots-exhausted", "More than " + MaxSlots + " enemy slots are in use; the rest are not recorded.");
    }

    private static bool Alive(EnemyAgent? agent)
    {
        return !NativeObjects.Gone(agent) && agent!.Alive;
    }

    private static void End(BlockPipeline pipeline, int slot, EnemyAgent? agent)
    {
        // Counts as a death if a hook saw it die or the agent still exists but is not alive.
        // Remove also drops the hook's mark.
        bool died = Died.Remove(Pointers[slot]) || (!NativeObjects.Gone(agent) && !agent!.Alive);
        Rec.Begin().U((ulong)(FirstEntity + slot)).U(died ? 1UL : 0UL);
        Rec.Emit(EventKind.EnemyGone);
        pipeline.Forget(FirstEntity + slot);
        EntityOf.Remove(Pointers[slot]);
        // The global id resolves to the dead enemy for GoneKeepMs, unless
        // a live enemy holds it.
        var key = Keys[slot];
        var now = PlayerRecorder.Now;
        // Removed only if the id still maps to this entity. A live enemy that has taken the id
        // keeps its mapping.
        if (EntityOfKey.TryGetValue(key, out int entity) && entity == FirstEntity + slot)
            EntityOfKey.Remove(key);
        // Pruning runs only past 256 entries. Dictionary.Remove while enumerating is allowed in
        // .NET 6.
        if (GoneKeys.Count > 256)
            foreach (var (k, v) in GoneKeys)
                if (now - v.At > GoneKeepMs) GoneKeys.Remove(k);
        GoneKeys[key] = (FirstEntity + slot, now);
        // Generations and the cold-path arrays are left as they are. Registration overwrites them.
        Agents[slot] = null;
        Pointers[slot] = IntPtr.Zero;
        Transforms[slot] = null;
        Damages[slot] = null;
        Locomotions[slot] = null;
        Minds[slot] = null;
        LastMind[slot] = -1;
        TransformAt[slot] = DamageAt[slot] = LocomotionAt[slot] = MindAt[slot] = IntPtr.Zero;
    }

    /// <summary>
    /// Spawn frame with the slot's cold-path data, followed by its look
    /// frame.
    /// </summary>
    private static void WriteSpawn(int slot, EnemyAgent agent)
    {
        var origin = agent.Position;
        Rec.Begin().U((ulong)(FirstEntity + slot)).U(DataIds[slot]).U((ulong)Dimensions[slot])
            .Pos(origin.x, origin.y, origin.z).U(HealthTenths[slot]);
        Rec.Emit(EventKind.EnemySpawn);
        WriteLook(slot, agent);
    }

    // Size, seed and AI mode.
    private static void WriteLook(int slot, EnemyAgent agent)
    {
        var ai = MindOf(slot, agent);
        // Updating LastMode here keeps WriteMind from writing the look again for a mode it has
        // already written.
        LastMode[slot] = ai == null ? 0 : (int)ai.Mode;
        Rec.Begin().U((ulong)(FirstEntity + slot)).U(SizeMilli[slot]).S(Seeds[slot])
            .U((ulong)LastMode[slot]);
        Rec.Emit(EventKind.EnemyLook);
    }

    /// <summary>
    /// Marks the enemy hot and writes its mind frame if the frame changed.
    /// </summary>
    internal static void Mind(EnemyAgent? enemy)
    {
        int entity = Entity(enemy);
        if (entity < FirstEntity || Agents[entity - FirstEntity] is not { } agent) return;
        Hot(entity);
        try { WriteMind(entity - FirstEntity, agent); }
        catch (System.Exception e) { Rec.Fail("enemy-mind", e); }
    }

    private static void WriteMind(int slot, EnemyAgent agent)
    {
        var ai = MindOf(slot, agent);
        // A changed AI mode writes the look frame again.
        if ((ai != null ? (int)ModeAt(MindAt[slot]) : 0) != LastMode[slot])
        {
            WriteLook(slot, agent);
        }
        int flags = (agent.IsTagged ? 1 : 0) | (agent.IsHibernationDetecting ? 2 : 0);
        // Glue is given as a percent from 0 to 100. For example, 0.5 becomes 50.
        int glue = (int)MathF.Round(Math.Clamp(Damages[slot]?.AttachedGlueRel ?? 0f, 0f, 1f) * 100f);
        // Bits 0–7 hold the hunted slot+1, bits 8–9 the flags and bits 16 and up the glue. Hunted
        // value 3, tagged, glue 50 gives 3 | 256 | 3276800 = 3277059. Any field change alters the
        // cell.
        long cell = HuntedSlot(ai, MindAt[slot]) | ((long)flags << 8) | ((long)glue << 16);
        if (cell == LastMind[slot]) return;
        LastMind[slot] = cell;
        Rec.Begin().U((ulong)(FirstEntity + slot)).U((ulong)(cell & 0xFF)).U((ulong)flags).U((ulong)glue);
        Rec.Emit(EventKind.EnemyMind);
    }

    // One sample holds position, rotation, alert and health. A state frame
    // follows when the locomotion state changed.
    private static void SampleOne(BlockPipeline pipeline, uint now, int slot, EnemyAgent agent)
    {
        nint at = Pointers[slot];
        // Position is three floats in a row: x, y, z at +0, +4 and +8.
        float x = ReadFloat(at, Fields.Position);
        float y = ReadFloat(at, Fields.Position + 4);
        float z = ReadFloat(at, Fields.Position + 8);
        var r = _engineCalls ? EngineCalls.Rotation(TransformAt[slot]) : Transforms[slot]!.rotation;
        nint dmg = DamageAt[slot];
        float max = MaxHealth[slot];
        // Health scaled to 0–31. For example, 25 of 100 gives round(7.75) = 8. It is 0 when there
        // is no damage object or max health is not positive.
        int health = dmg == IntPtr.Zero || max <= 0f ? 0 : System.Math.Clamp((int)MathF.Round(31f * ReadFloat(dmg, Fields.Health) / max), 0, 31);
        int state = LocomotionState(slot);
        var alert = MindOf(slot, agent) is null ? EnemyAlert.Idle : ForgeCore.Enemies.Alert(ModeAt(MindAt[slot]), state);
        // The next sample time is set before the sample is sent, so a throw in the pipeline does
        // not cause a resample every tick.
        NextMs[slot] = now + IntervalOf(alert, slot, now);
        // The flag byte holds the alert in the bits below 2 and health in bits 2–6. The shift
        // binds tighter than the OR.
        pipeline.Sample(now, FirstEntity + slot, x, y, z, r.x, r.y, r.z, r.w, (byte)((int)alert | health << 2));
        if (state == LocomotionStates[slot]) return;
        LocomotionStates[slot] = state;
        Rec.Begin().U((ulong)(FirstEntity + slot)).U((ulong)state);
        Rec.Emit(EventKind.EnemyState);
    }

    /// <summary>
    /// One agent's mind. It is cast on first use and cached with its
    /// address.
    /// </summary>
    private static EnemyAI? MindOf(int slot, EnemyAgent agent)
    {
        // A null AI is not cached, so every call fetches agent.AI again until one exists.
        if (Minds[slot] is { } ai) return ai;
        Minds[slot] = agent.AI;
        MindAt[slot] = PointerOf(Minds[slot]);
        return Minds[slot];
    }
}
