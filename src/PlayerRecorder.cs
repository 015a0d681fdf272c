/*
 * Records a multiplayer session's per-player state into a BlockPipeline created by Start and
 * finished by Stop. Tick is meant to run repeatedly in between: for every player agent in slots 0
 * to 3 it polls several streams on their own intervals, quantizes each reading and emits an event
 * only when the value differs from the copy cached for that slot. It also feeds position, look and
 * health samples to the pipeline. FullState, which the pipeline calls back, resets those caches so
 * the next event of each stream is written in full. Count feeds selected events into an Analysis
 * whose totals go into the summary written by Stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Agents;
using BoosterImplants;
using ForgeCore;
using Gear;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace ForgeReplay;

internal static class PlayerRecorder
{
    /// <summary>
    /// Remote agents are sampled at most once per this many milliseconds; locally owned agents are
    /// sampled on every Tick.
    /// </summary>
    private const uint RemoteIntervalMs = 33;
    private static BlockPipeline _pipeline;
    
    /// <summary>
    /// Every per-slot array has four entries, because Tick and FullState skip agents whose slot
    /// index is outside 0 to 3.
    /// </summary>
    private static readonly uint[] LastRemoteMs = new uint[4];
    private static readonly Stopwatch Clock = new();
    
    /// <summary>
    /// Marks slots seen on an earlier Tick, so that pipeline.Forget runs once, on the first Tick
    /// where that slot's player is gone.
    /// </summary>
    private static readonly bool[] Present = new bool[4];
    
    /// <summary>
    /// Status fields in order: locomotion state, wielded slot, infection percent, three ammo
    /// counts, downed flag.
    /// </summary>
    private const int StatusSize = 7;
    
    private const uint StatusIntervalMs = 100;
    private static readonly uint[] LastStatusMs = new uint[4];
    /// <summary>
    /// Flattened as slot * StatusSize + field. A value of -1 matches no real reading, so the next
    /// Status call emits, and it also makes Status read the pool values.
    /// </summary>
    private static readonly int[] LastStatus = new int[4 * StatusSize];
    private static readonly uint[] LastMotionMs = new uint[4];
    /// <summary>
    /// A first field of long.MinValue serves as the "nothing sent yet" marker, so the next Motion
    /// call emits.
    /// </summary>
    private static readonly (long A, long B, long C, long D)[] LastMotion = new(long A, long B, long C, long D)[4];
    private static readonly uint[] LastKitMs = new uint[4];
    private static readonly uint[] LastGearMs = new uint[4];
    private const uint MotionIntervalMs = 50;
    /// <summary>
    /// Hands stores clip and stamina offset by one, so the -1 filler used by ForgetExtras never
    /// matches a real reading.
    /// </summary>
    private static readonly (long Clip, long ClipSize, long Stamina)[] LastHands = new (long Clip, long ClipSize, long Stamina)[4];
    private const uint KitIntervalMs = 250;
    private const uint GearIntervalMs = 2000;
    private const uint ObjectiveIntervalMs = 500;
    private static uint _lastObjectiveMs;
    private static readonly uint[] LastPlaceMs = new uint[4];
    private static readonly (long Dimension, long Zone, long Layer)[] LastPlace = new (long Dimension, long Zone, long Layer)[4];
    /// <summary>
    /// Byte copies of the last emitted payload for each slot; null forces the next build to be
    /// emitted.
    /// </summary>
    private static readonly byte[][] LastBoosters = new byte[4][];
    private const uint PlaceIntervalMs = 500;
    private const uint ThrownIntervalMs = 100;
    private static uint _lastThrownMs;
    private static readonly byte[][] LastKit = new byte[4][];
    private static readonly string[] LastLoadout = new string[4];
    /// <summary>
    /// A key of -1 means no loadout key is known, so Gear reads the loadout again.
    /// </summary>
    private static readonly long[] LastLoadoutKey = { -1, -1, -1, -1 };
    /// <summary>
    /// Name of the stream being polled, passed to Rec.Fail when a poll throws.
    /// </summary>
    private static string _poll = "";
    
    private static Analysis _counted = new(true);
    private static readonly PayloadReader Reader = new();
    /// <summary>
    /// Component references cached per slot by PartsOf.
    /// </summary>
    private static readonly PlayerParts?[] Parts = new PlayerParts[4];
    
    /// <summary>
    /// -1 means no aim event has been sent for the slot yet; 0 or 1 is the last state emitted.
    /// </summary>
    private static readonly sbyte[] LastAim = { -1, -1, -1, -1 };
    private const float AimPitchUnit = 1.2217305f;
    /// <summary>
    /// A changed aim state must persist this long before it is emitted.
    /// </summary>
    private const uint AimHoldMs = 40;
    private static uint _aimChangedMs;
    
    private static readonly List<uint> Pockets = new();
    private static RecordingHealth _health = new();
    private static DateTime _startedUtc;
    
    /// <summary>
    /// A negative value means no earlier frame, so the first Tick after Start records no frame
    /// time.
    /// </summary>
    private static double _lastFrameMs = -1;
    
    /// <summary>
    /// Becomes true once Checkpoint.Settled is seen outside a recall, and requests exactly one
    /// keyframe for that transition.
    /// </summary>
    private static bool _settled;

    /// <summary>
    /// Truncated to uint, so it wraps after about 49.7 days. The unsigned subtractions in Tick
    /// still give correct intervals across the wrap.
    /// </summary>
    internal static uint Now => (uint)Clock.ElapsedMilliseconds;

    internal static BlockPipeline Pipeline => _pipeline;

    /// <summary>
    /// Reuses the cached references while the slot holds the same agent pointer. A different agent
    /// replaces the whole entry, which also drops the backpack that Kit cached.
    /// </summary>
    private static PlayerParts PartsOf(PlayerAgent agent, int slot)
    {
        var parts = Parts[slot];
        if (parts != null && parts.Agent == agent.Pointer) return parts;
        return Parts[slot] = new PlayerParts
        {
            Agent = agent.Pointer, Damage = agent.Damage, Locomotion = agent.Locomotion,
            Inventory = agent.Inventory, Owner = agent.Owner, Holder = agent.FPItemHolder
        };
    }

    /// <summary>
    /// Searches only agents cached by PartsOf since the last clear of Parts; returns -1 for any
    /// other pointer.
    /// </summary>
    internal static int SlotOfAgent(nint agent)
    {
        for (var i = 0; i < Parts.Length; i++)
        {
            var parts = Parts[i];
            if (parts != null && parts.Agent == agent) return i;
        }
        return -1;
    }

    /// <summary>
    /// Does nothing while no recording runs. Only the listed kinds are decoded and counted, stamped
    /// with the current clock.
    /// </summary>
    internal static void Count(ushort kind, ReadOnlySpan<byte> payload)
    {
        if (_pipeline == null) return;
        if (kind is EventKind.EnemySpawn or EventKind.EnemyGone or EventKind.EnemyHurt or EventKind.PlayerStatus
            or EventKind.Shot or EventKind.PlayerHurt or EventKind.Revive or EventKind.Pack or EventKind.Interact
            or EventKind.Wake or EventKind.PlayerKit or EventKind.Supply or EventKind.HostHit or EventKind.HostWake
            or EventKind.HostLink or EventKind.HostPack or EventKind.HostRay)
            _counted.Take(Now, kind, Reader.Load(payload), null);
    }
    
    internal static void SnapshotTotals(Span<HostTotals> into) => _counted.HostTotalsOf(into);
    
    /// <summary>
    /// The pipeline calls this back. It writes game states and enemies, then every stream for each
    /// player regardless of interval. Hands and Aim run only for locally owned agents. Gear is not
    /// included.
    /// </summary>
    private static void FullState(BlockPipeline pipeline, uint nowMs)
    {
        // Every cached delta off-writer: the next sample of each stream has to
        // come out absolute.
        Array.Fill(LastStatus, -1); Array.Fill(LastMotion, (long.MinValue,0,0,0));
        Array.Clear(LastKit); ForgetExtras();
        Rec.States.Write(pipeline, nowMs);
        EnemyRecorder.Full(pipeline, nowMs);
        var agents = PlayerManager.PlayerAgentsInLevel;
        for (var i = 0; i < agents.Count; i++)
        {
            // The uint cast rejects negative slot indices as well as those of 4 and above.
            var agent = agents[i]; if (agent == null || (uint)agent.PlayerSlotIndex >= 4) continue;
            var slot = agent.PlayerSlotIndex;
            try
            {
                // Each stream sets _poll first, so the exception handler below reports the step
                // that threw. The handler covers one player at a time, so a failure does not stop
                // the remaining players.
                _poll = "player-status"; Status(agent, slot, pools: true);
                _poll = "player-motion"; Motion(agent, slot);
                _poll = "player-kit"; Kit(agent, slot);
                if (agent.IsLocallyOwned) { _poll = "player-hands"; Hands(agent, slot); }
                _poll = "player-place"; Place(agent, slot);
                _poll = "player-boosters"; Boosters(slot);
                if (agent.IsLocallyOwned) { _poll = "player-aim"; Aim(agent, slot); }
                _poll = "player-sample"; SampleOne(pipeline, nowMs, slot, agent);
            }
            catch (Exception ex) { Rec.Fail(_poll, ex); }
        }
    }

    /// <summary>
    /// Forces the next settled checkpoint seen by Tick to request a keyframe.
    /// </summary>
    internal static void Unsettled() { _settled = false; }

    /// <summary>
    /// Clears every cache and restarts the clock before building the pipeline, so no state from an
    /// earlier recording leaks in. Without a session header, the Analysis treats the recorder as
    /// host in slot -1.
    /// </summary>
    internal static void Start(ChunkWriter writer)
    {
        Clock.Restart();
        _health = new RecordingHealth();
        _lastFrameMs = -1;
        _startedUtc = DateTime.UtcNow;
        _counted = new Analysis(Session.Header?.RecorderIsHost ?? true) { TotalsOnly = true, RecorderSlot = Session.Header?.RecorderSlot ?? -1 };
        Array.Clear(LastKitMs); Array.Clear(LastGearMs); Array.Clear(LastKit);
        _lastObjectiveMs = 0;
        Array.Clear(LastPlaceMs); _lastThrownMs = 0; ForgetExtras(); Array.Fill(LastAim, (sbyte)-1); _poll = "";
        Array.Clear(LastRemoteMs); Array.Clear(Present);
        Array.Clear(LastStatusMs); Array.Fill(LastStatus, -1);
        Array.Clear(LastMotionMs); Array.Fill(LastMotion, (long.MinValue,0,0,0));
        Rec.Reset(); EnemyRecorder.Reset(); BodyRecorder.Reset();
        var enemies = ForgeCore.Enemies.Live.Length;
        Array.Clear(Parts);
        _pipeline = new BlockPipeline(writer, Plugin.Logger.Error, FullState, 0, 4, 524288, 2000, 30000);
        Array.Fill(LastAim, (sbyte)-1);
        ShownRecorder.Start();
        Hooks.ItemCensus();
        _settled = false;
        HostSync.RecordingStarted();
    }

    /// <summary>
    /// _pipeline is cleared first so that Tick and Count return early from now on. A second call
    /// only stops ShownRecorder and returns.
    /// </summary>
    internal static void Stop()
    {
        ShownRecorder.Stop();
        var pipeline = _pipeline;
        _pipeline = null;
        
        if (pipeline == null) return;
        var finishAtMs = Now;
		// Copies the loss and failure counters before Finish, so the encoded run summary includes
		// them. Start and end times are passed as Unix milliseconds.
		_health.LostSamples = pipeline.LostSamples;
            _health.LostEvents = pipeline.LostEvents;
            _health.HookFailures = Rec.HookFailures;
            _health.MaxQueue = pipeline.MaxQueue;
        pipeline.Finish(finishAtMs, RunSummary.Of(Session.Outcome, finishAtMs, new DateTimeOffset(_startedUtc).ToUnixTimeMilliseconds(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), _counted, _health).Encode());
        Clock.Stop();
        EnemyRecorder.Reset();
        Array.Clear(Parts); Rec.Reset(); BodyRecorder.Reset();
        if (pipeline.LostSamples + pipeline.LostEvents > 0)
            Plugin.Logger.Error($"The recording lost {pipeline.LostSamples} samples and {pipeline.LostEvents} events because the writer fell behind.");
    }

    /// <summary>
    /// A look direction with squared length at or below 1e-6 has no usable rotation, so the
    /// identity quaternion is used instead. Health is scaled to 0 to 127, for example 75 of 100
    /// gives RoundToInt(95.25) = 95. A missing or non-positive maximum gives 0.
    /// </summary>
    private static void SampleOne(BlockPipeline pipeline, uint now, int slot, PlayerAgent agent)
    {
        var position = agent.Position; var look = agent.TargetLookDir;
        var direction = new Vector3(look.x, look.y, look.z);
        var look_quat = Vec.SqrLength(direction) > 1e-6f ? Quaternion.LookRotation(direction) : Vec.Identity;
        var damage = PartsOf(agent, slot).Damage;
        var healthMax = damage == null ? 0 : damage.HealthMax;
        byte health = healthMax <= 0 ? (byte)0 : (byte)Mathf.Clamp(Mathf.RoundToInt(127f * damage.Health / healthMax), 0, 127);
        pipeline.Sample(now, slot, position.x, position.y, position.z, look_quat.x, look_quat.y, look_quat.z, look_quat.w, health);
    }

    /// <summary>
    /// Resets hands, place and boosters so each of them emits on its next poll.
    /// </summary>
    private static void ForgetExtras()
    {
        Array.Fill(LastHands, (-1L, -1L, -1L));
        Array.Fill(LastPlace, (-1L, -1L, -1L));
        Array.Clear(LastBoosters);
    }

    /// <summary>
    /// Bots are skipped. The first call for a slot emits at once. After that, a flip must hold for
    /// AimHoldMs: for example, a flip seen at 100 ms still waits at 120 and is emitted at 140. If
    /// the state reverts before then, the pending timer is cleared.
    /// </summary>
    private static void Aim(PlayerAgent agent, int slot)
    {
        var parts = PartsOf(agent, slot);
        if (parts.Owner is { IsBot: true }) return;
        var holder = parts.Holder;
        var aiming = holder != null && !holder.WasCollected && holder.ItemAimTrigger;
        ref var last = ref LastAim[slot];
        if (last >= 0 && (last == 1) == aiming) { _aimChangedMs = 0; return; }
        if (last >= 0)
        {
            // The timer is kept at 1 or more because 0 means no change is pending.
            if (_aimChangedMs == 0) _aimChangedMs = Math.Max(1u, Now);
            if (Now - _aimChangedMs < AimHoldMs) return;
        }
        _aimChangedMs = 0;
        last = (sbyte)(aiming ? 1 : 0);
        Rec.Begin().U((ulong)slot).U(aiming ? 1ul : 0ul);
        Rec.EmitState(EventKind.PlayerAim, (ulong)slot, 0, 0);
    }

    /// <summary>
    /// Clip is stored plus one, so an empty gun (1) differs from no gun (0). Stamina is rounded to
    /// twentieths and stored as 1 + 5 * step, for example 0.5 gives 1 + 5 * 10 = 51. The charge
    /// note is sent before the duplicate check, so it runs on every call.
    /// </summary>
    private static void Hands(PlayerAgent agent, int slot)
    {
        var parts = PartsOf(agent, slot);
        if (parts.Owner is { IsBot: true }) return;
        var wielded = parts.Inventory?.WieldedItem;
        var gun = wielded?.TryCast<BulletWeapon>();
        var melee = wielded?.TryCast<MeleeWeaponFirstPerson>();
        Hooks.NoteCharge(agent, melee != null && melee.CurrentState?.TryCast<MWS_ChargeUp>() is not null);
        var stamina = agent.Stamina;
        (long Clip, long ClipSize, long Stamina) hands = (
            gun == null ? 0L : gun.GetCurrentClip() + 1L,
            gun == null ? 0L : gun.ClipSize,
            stamina == null ? 0L : 1L + 5L * Mathf.RoundToInt(stamina.StaminaRelative * 20f));
        if (hands == LastHands[slot]) return;
        LastHands[slot] = hands;
        Rec.Begin().U((ulong)slot).U((ulong)hands.Clip).U((ulong)hands.ClipSize).U(0ul).U((ulong)hands.Stamina);
        Rec.Emit(EventKind.PlayerGun);
    }

    /// <summary>
    /// The zone alias is stored plus one, so 0 means the agent has no zone.
    /// </summary>
    private static void Place(PlayerAgent agent, int slot)
    {
        var zone = agent.CourseNode?.m_zone;
        (long Dimension, long Zone, long Layer) place = (
            (int)agent.DimensionIndex,
            zone == null ? 0L : zone.Alias + 1L,
            zone == null ? 0L : (int)zone.Layer.m_type);
        if (place == LastPlace[slot]) return;
        LastPlace[slot] = place;
        Rec.Begin().U((ulong)slot).U((ulong)place.Dimension).U((ulong)place.Zone).U((ulong)place.Layer);
        Rec.Emit(EventKind.PlayerPlace);
    }

    /// <summary>
    /// The payload is built in full and then compared byte for byte with the last one sent. Entries
    /// with id 0 are left out, and the count is written first. Effect counts are clamped to the
    /// array length. Values are scaled by 1000, so 0.15 is written as 150.
    /// </summary>
    private static void Boosters(int slot)
    {
        var players = BoosterImplantManager.Current?.m_boosterPlayers;
        if (players is null || slot >= players.Length) return;
        var datas = players[slot]?.BoosterImplantDatas;
        if (datas is null) return;
        var writer = Rec.Begin().U((ulong)slot);
        Span<uint> ids = stackalloc uint[datas.Length];
        var count = 0;
        for (var i = 0; i < datas.Length; i++)
        {
            var data = datas[i];
            ids[i] = data is null ? 0u : data.BoosterImplantID;
            if (ids[i] != 0) count++;
        }
        writer.U((ulong)count);
        for (var i = 0; i < datas.Length; i++)
        {
            var id = ids[i];
            if (id == 0) continue;
            var data = datas[i];
            var effects = data.BoosterEffectDatas;
            var effectCount = effects is null ? 0 : Math.Clamp(data.BoosterEffectCount, 0, effects.Length);
            writer.U(id).U((ulong)Math.Max(0, data.UseCount)).U((ulong)effectCount);
            for (var e = 0; e < effectCount; e++)
                writer.U(effects[e].BoosterEffectID).S((long)Math.Round(effects[e].EffectValue * 1000f));
        }
        var built = Rec.Built;
        var last = LastBoosters[slot];
        if (last != null && built.SequenceEqual(last)) return;
        LastBoosters[slot] = built.ToArray();
        Rec.Emit(EventKind.Boosters);
    }

    /// <summary>
    /// Every field is rounded in steps of 0.05, for example a forward velocity of 1.23 gives
    /// Round(24.6) = 25. Remote agents take aim from their animator parameter. Local agents take it
    /// from the pitch of the look direction (asin of y) divided by AimPitchUnit.
    /// </summary>
    private static void Motion(PlayerAgent agent, int slot)
    {
        var locomotion = PartsOf(agent, slot).Locomotion;
        float aim;
        if (!agent.IsLocallyOwned)
        {
            var body = BodyRecorder.BodyOf(agent, slot);
            aim = body is not null ? body.GetFloat(BodyRecorder.AimParameter) : 0f;
        }
        else
        {
            aim = MathF.Asin(Math.Clamp(agent.TargetLookDir.y, -1f, 1f)) / AimPitchUnit;
        }
        (long A, long B, long C, long D) motion = (
            (long)MathF.Round(locomotion.m_animVelFwd / 0.05f),
            (long)MathF.Round(locomotion.m_animVelRight / 0.05f),
            (long)MathF.Round(Mathf.Clamp01(locomotion.m_crouch) / 0.05f),
            (long)MathF.Round(aim / 0.05f));
        if (motion == LastMotion[slot]) return;
        LastMotion[slot] = motion;
        Rec.Begin().U((ulong)slot).S(motion.A).S(motion.B).U((ulong)motion.C).S(motion.D);
        Rec.Emit(EventKind.PlayerMotion);
    }

    /// <summary>
    /// The backpack lookup is cached in PlayerParts once found. Without an owner or backpack,
    /// nothing is emitted. Pocket item ids from all groups are flattened into the shared Pockets
    /// list, then written after their count.
    /// </summary>
    private static void Kit(PlayerAgent agent, int slot)
    {
        var parts = PartsOf(agent, slot);
        var owner = parts.Owner;
        if (owner == null) return;
        if (parts.Backpack is null && PlayerBackpackManager.TryGetBackpack(owner, out var found))
            parts.Backpack = found;
        var backpack = parts.Backpack;
        if (backpack is null) return;
        var writer = Rec.Begin().U((ulong)slot)
            .U(ItemIn(backpack, InventorySlot.ResourcePack))
            .U((ulong)Math.Max(0, PlayerBackpackManager.GetBulletsInPack(AmmoType.ResourcePackRel, owner)))
            .U(ItemIn(backpack, InventorySlot.Consumable))
            .U((ulong)Math.Max(0, PlayerBackpackManager.GetBulletsInPack(AmmoType.CurrentConsumable, owner)))
            .U(ItemIn(backpack, InventorySlot.ConsumableHeavy))
            .U(parts.Inventory.FlashlightEnabled ? 1ul : 0ul);
        var groups = backpack.PocketItemsGroups;
        Pockets.Clear();
        for (int i = 0, groupCount = groups.Count; i < groupCount; i++)
        {
            var group = groups[i];
            for (int j = 0, itemCount = group.Count; j < itemCount; j++)
                Pockets.Add(group[j].itemID);
        }
        writer.U((ulong)Pockets.Count);
        foreach (var id in Pockets) writer.U(id);
        var built = Rec.Built;
        var last = LastKit[slot];
        if (last != null && built.SequenceEqual(last)) return;
        LastKit[slot] = built.ToArray();
        Rec.Emit(EventKind.PlayerKit);
    }

    /// <summary>
    /// Returns 0 when the slot is empty or the lookup fails.
    /// </summary>
    private static ulong ItemIn(PlayerBackpack backpack, InventorySlot slot)
    {
        if (!backpack.TryGetBackpackItem(slot, out var item) || item is null) return 0;
        return item.ItemID;
    }

    /// <summary>
    /// Clearing the key makes the next Gear call reread the loadout and compare it with the one
    /// stored here.
    /// </summary>
    internal static void NoteLoadout(int slot, string loadout)
    {
        LastLoadout[slot] = loadout;
        LastLoadoutKey[slot] = -1;
    }

    internal static void ForgetLoadouts()
    {
        Array.Clear(LastLoadout);
        Array.Fill(LastLoadoutKey, -1L);
    }

    /// <summary>
    /// A matching key short-circuits only when it is non-negative, so a negative key rereads on
    /// every call. Without a stored loadout, the session header's entry for the slot is the
    /// baseline. An equal loadout is stored without an event; a different one goes to
    /// Hooks.GearChanged and is not stored here.
    /// </summary>
    private static void Gear(PlayerAgent agent, int slot)
    {
        var owner = PartsOf(agent, slot).Owner;
        if (owner == null) return;
        var key = Session.LoadoutKey(owner);
        if (key >= 0 && key == LastLoadoutKey[slot]) return;
        LastLoadoutKey[slot] = key;
        var loadout = Session.Loadout(owner);
        if (string.IsNullOrWhiteSpace(loadout)) return;
        var last = LastLoadout[slot];
        if (last == null)
        {
            var header = Session.Header;
            if (header != null)
                foreach (var player in header.Players)
                    if (player.Slot == slot) last = player.Loadout;
        }
        if (loadout == last) { LastLoadout[slot] = loadout; return; }
        Hooks.GearChanged(owner, slot, loadout);
    }

    /// <summary>
    /// Pool values (infection and ammo) are read only when due or never read. Otherwise the last
    /// values are copied in, so they cannot cause a change. Negative fields are written as 0. The
    /// locomotion state is returned for BodyRecorder.
    /// </summary>
    private static int Status(PlayerAgent agent, int slot, bool pools)
    {
        var parts = PartsOf(agent, slot);
        var owner = parts.Owner;
        var last = LastStatus.AsSpan(slot * StatusSize, StatusSize);
        Span<int> status = stackalloc int[StatusSize];
        var state = parts.Locomotion.m_currentStateEnum;
        status[0] = (int)state;
        // The byte cast keeps only the low eight bits of the wielded slot.
        status[1] = (byte)parts.Inventory.WieldedSlot;
        if (pools || last[2] < 0)
        {
            status[2] = parts.Damage == null ? 0 : Mathf.RoundToInt(100f * parts.Damage.Infection);
            status[3] = owner == null ? 0 : PlayerBackpackManager.GetBulletsInPack(AmmoType.Standard, owner);
            status[4] = owner == null ? 0 : PlayerBackpackManager.GetBulletsInPack(AmmoType.Special, owner);
            status[5] = owner == null ? 0 : PlayerBackpackManager.GetBulletsInPack(AmmoType.Class, owner);
        }
        else
        {
            last.Slice(2, 4).CopyTo(status.Slice(2));
        }
        status[6] = state == PlayerLocomotion.PLOC_State.Downed ? 1 : 0;
        if (status.SequenceEqual(last)) return (int)state;
        status.CopyTo(last);
        var writer = Rec.Begin().U((ulong)slot);
        for (var i = 0; i < StatusSize; i++) writer.U((ulong)Math.Max(0, status[i]));
        Rec.Emit(EventKind.PlayerStatus);
        return (int)state;
    }

    internal static void Tick()
    {
        var pipeline = _pipeline;
        // Once the pipeline reports failure, Tick stops all polling.
        if (pipeline is null || pipeline.Failed) return;
        if (Checkpoint.Recalling) _settled = false;
        else if (!_settled && Checkpoint.Settled) { _settled = true; pipeline.KeyframeNext(); }
        var now = Now;
        
        // Frame time uses the double-precision elapsed time, not the truncated Now.
        var frameMs = Clock.Elapsed.TotalMilliseconds;
        if (_lastFrameMs >= 0) {
            _health.Frame(now, frameMs - _lastFrameMs);
        }
        _lastFrameMs = frameMs;

        Hooks.Melee.Settle();
        var live = PlayerManager.PlayerAgentsInLevel;
        var playersInLevel = 0;
        for (var i = 0; i < live.Count; i++)
        {
            var agent = live[i]; if (agent == null) continue;
            var pl = agent.PlayerSlotIndex;
            if ((uint)pl >= 4) continue;
            // Bit mask of the slots seen on this Tick, used below to detect departures.
            playersInLevel |= 1 << pl;
            Present[pl] = true;
            var owned = agent.IsLocallyOwned;
            try
            {
                // Status runs every Tick but reads the pools only every 100 ms. Hands runs on
                // those same Ticks.
                var statusDue = now - LastStatusMs[pl] >= StatusIntervalMs;
                if (statusDue) LastStatusMs[pl] = now;
                _poll = "player-status";
                var state = Status(agent, pl, statusDue);
                if (statusDue && owned) { _poll = "player-hands"; Hands(agent, pl); }
                if (now - LastMotionMs[pl] >= MotionIntervalMs) {
                    LastMotionMs[pl] = now;
                    _poll = "player-motion";
                    Motion(agent, pl);
                }
                if (now - LastKitMs[pl] >= KitIntervalMs) { LastKitMs[pl] = now; _poll = "player-kit"; Kit(agent, pl); }
                if (now - LastGearMs[pl] >= GearIntervalMs) { LastGearMs[pl] = now; _poll = "player-gear"; Gear(agent, pl); _poll = "player-boosters"; Boosters(pl);}
                if (now - LastPlaceMs[pl] >= PlaceIntervalMs) { LastPlaceMs[pl] = now; _poll = "player-place"; Place(agent, pl); }
                if (owned) { _poll = "player-aim"; Aim(agent, pl); }
                if (owned || now - LastRemoteMs[pl] >= RemoteIntervalMs) {
                    LastRemoteMs[pl] = now; _poll = "player-sample";
                    SampleOne(pipeline, now, pl, agent);
                }
                _poll = "player-body";
                // The local body path is taken for owned agents whose owner is missing or not a
                // bot; all others are read through BodyRecorder.Read.
                if(owned && PartsOf(agent,pl).Owner is { IsBot:false } or null)
                    BodyRecorder.Local(pl, PartsOf(agent, pl).Inventory, state, now);
                else
                    BodyRecorder.Read(agent,pl,now);
            }
            catch (Exception ex) { Rec.Fail(_poll, ex); }
        }
        // A slot present before but missing now is forgotten once, and Present is cleared so
        // Forget does not repeat.
        for (var p = 0; p < 4; p++)
            if (Present[p] && (playersInLevel & (1 << p)) == 0)
            {
                Present[p] = false; pipeline.Forget(p);
            }
        
        // World-level polls run on their own shared timers, independent of any player.
        if (now - _lastObjectiveMs >= ObjectiveIntervalMs) { _lastObjectiveMs = now;
            Hooks.PollObjective(); Hooks.PollMusic(); Hooks.PollTimer(); Hooks.PollSpitters(); }
        if (now - _lastThrownMs >= ThrownIntervalMs) { _lastThrownMs = now; Hooks.PollThrown(); Hooks.PollLights(); }
        EnemyRecorder.Tick(pipeline, now);
        ShownRecorder.Tick();
        // The pipeline ticks last, after every sample and event of this Tick has been handed to
        // it.
        pipeline.Tick(now);
    }

    /// <summary>
    /// References to one agent's components, reused by PartsOf while Agent matches the current
    /// pointer.
    /// </summary>
    private sealed class PlayerParts
    {
        internal nint Agent;
        internal Dam_PlayerDamageBase Damage;
        internal PlayerLocomotion Locomotion;
        internal PlayerInventoryBase Inventory;
        internal SNet_Player Owner;
        internal PlayerBackpack Backpack;
        internal FirstPersonItemHolder Holder;
    }
}
