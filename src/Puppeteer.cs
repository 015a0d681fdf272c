using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using ForgeCore;
using GameData;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeReplay;

// A puppet is one ForgeCore.EnemyPuppet driving a real enemy body from the recording.
internal static partial class Puppeteer {
    // A body, its puppet, the smoothed velocity, and the limb cuts already shown.
    private sealed class Foe {
        internal Enemies.EnemyAgent Agent;
        internal ForgeCore.EnemyPuppet Puppet;
        /// <summary>
        /// Velocity after low-pass filtering in SyncEnemies, carried from frame to frame; it starts
        /// at zero, so a freshly spawned body eases into its recorded speed.
        /// </summary>
        internal UnityEngine.Vector3 Smoothed;
        internal ulong DataId;
        /// <summary>
        /// True while the body is hidden. A parked body takes no recorded events and comes back
        /// only when its spot is within SpawnRadius of the viewer.
        /// </summary>
        internal bool Parked;
        /// <summary>
        /// Bit n is set once limb n has been shown destroyed on this body; MatchLimbs compares this
        /// mask with the recorded one every frame.
        /// </summary>
        internal ulong LimbsShown;

        /// <summary>
        /// Playback time in milliseconds when the current hibernate wake-up was first seen;
        /// NotWaking means none is under way.
        /// </summary>
        internal uint WakeSeenMs = NotWaking;
    }

    // Entity id to body.
    private static readonly Dictionary<int, Foe> Foes = new();
    /// <summary>
    /// Scratch list, reused on every SyncEnemies pass, so that entries are taken out of Foes only
    /// after the loop over Foes has finished.
    /// </summary>
    private static readonly List<int> Remove = new();

    /// <summary>
    /// A new or parked body appears only within this distance of the viewer.
    /// </summary>
    private const float SpawnRadius = 70f;
    /// <summary>
    /// A shown body is parked only beyond this distance. Because of the gap, a body 85 units away
    /// stays shown if it is shown and stays parked if it is parked, so it does not flicker at the
    /// edge.
    /// </summary>
    private const float DropRadius = 100f;

    // Spawns are spread over frames so a batch of them does not stall one frame.
    private const int SpawnsPerFrame = 4;

    /// <summary>
    /// Sentinel for Foe.WakeSeenMs, meaning no wake-up is being timed.
    /// </summary>
    private const uint NotWaking = uint.MaxValue;

    // Ids already known not to be in the game, so one missing type is noted once.
    private static readonly HashSet<ulong> MissingTypes = new();

    private static readonly Dictionary<int, StandIn> StandIns = new();
    /// <summary>
    /// Per-slot inventory slot value being shown, or -1 before anything is known.
    /// </summary>
    private static readonly int[] Wielded = [-1, -1, -1, -1];
    /// <summary>
    /// Per-slot gear or item line handed to StandIn.Hold along with Wielded.
    /// </summary>
    private static readonly string[] WieldLine = ["", "", "", ""];
    /// <summary>
    /// Per-slot wield value last reported as missing, so the same missing gear is noted once until
    /// the wield changes.
    /// </summary>
    private static readonly int[] MissingWield = [-1, -1, -1, -1];
    /// <summary>
    /// Per-slot unscaled time before which MakeStandIn will not try again; zero lets it try at
    /// once.
    /// </summary>
    private static readonly float[] _retryAt = new float[4];

    /// <summary>
    /// Bodies whose death was played and that stay visible as corpses until Due, a jump or Clear
    /// hides them.
    /// </summary>
    private static readonly CorpseBook<Enemies.EnemyAgent> Corpses = new();

    /// <summary>
    /// Skips bodies that are null or already collected by the game. It stops a running decay
    /// coroutine only when no decay object is set and a coroutine manager exists, then silences and
    /// deactivates the body.
    /// </summary>
    private static readonly Action<Enemies.EnemyAgent> HideCorpse = (Enemies.EnemyAgent body) =>
    {
        if (body == null || body.WasCollected)
        {
            return;
        }

        if (body.Locomotion != null && body.Locomotion.Dead != null)
        {
            ES_Dead dead = body.Locomotion.Dead.TryCast<ES_Dead>();
            if (dead != null && dead.m_decay == null && dead.m_currentDecayCoroutine != null && CoroutineManager.Current != null)
            {
                CoroutineManager.StopCoroutine(dead.m_currentDecayCoroutine);
                dead.m_currentDecayCoroutine = null;
            }
        }

        body.Sound?.Stop();
        body.gameObject.SetActive(false);
    };

    private const float SpawnRetrySeconds = 2f;
    private const float MakeRetrySeconds = 2f;

    /// <summary>
    /// A single empty Il2Cpp callback, created at the first tongue attack and reused for every
    /// later one.
    /// </summary>
    private static Il2CppSystem.Action _nothing;

    /// <summary>
    /// Entity to unscaled time before which a failed spawn is not tried again.
    /// </summary>
    private static readonly Dictionary<int, float> SpawnRetryAt = new();

    // Why a body was asked for and did not appear, and its data id.
    private static readonly Dictionary<int, (string Why, ulong DataId)> SpawnFailures = new();

    internal static int EnemyCount => Foes.Count;
    /// <summary>
    /// Walks every foe on each read, so its cost grows with the number of bodies.
    /// </summary>
    internal static int ParkedCount
    {
        get
        {
            int n = 0;
            foreach (Foe v in Foes.Values)
            {
                if (v.Parked) n++;
            }
            return n;
        }
    }
    internal static int PlayerCount => StandIns.Count;
    /// <summary>
    /// Set by Jumped, then read and cleared by the next SyncPlayers, so exactly one player pass
    /// snaps poses and layers.
    /// </summary>
    private static bool _landed;

    /// <summary>
    /// Sum of the Retaken counters of all current puppets. Parked foes count too, as long as their
    /// puppet exists.
    /// </summary>
    internal static int Retaken
    {
        get
        {
            int n = 0;
            foreach (Foe f in Foes.Values)
            {
                if (f.Puppet != null) n += f.Puppet.Retaken;
            }

            return n;
        }
    }

    /// <summary>
    /// Lazily yields the same bodies for which Live returns a puppet. The caller must finish
    /// enumerating before Foes changes, because a Dictionary enumerator throws after a change.
    /// </summary>
    internal static IEnumerable<(int Entity, Enemies.EnemyAgent Body)> Visible()
    {
        foreach ((int entity, Foe foe) in Foes)
        {
            if (foe.Parked || foe.Puppet == null || !foe.Puppet.Held)
            {
                continue;
            }

            yield return (entity, foe.Agent);
        }
    }

    /// <summary>
    /// A spawn failure still pending for this entity is reported now, since the entity will not be
    /// asked for again. A death becomes a kept corpse only when the puppet is held and shown and
    /// Die succeeds. Every other end parks the body for good and despawns it. In both cases the
    /// entity leaves Foes.
    /// </summary>
    internal static void EnemyEnded(int entity, bool died)
    {
        if (SpawnFailures.Remove(entity, out (string Why, ulong DataId) asked))
        {
            NoteUnshown(entity, asked.Why, asked.DataId);
        }

        if (!Foes.TryGetValue(entity, out Foe foe))
        {
            return;
        }

        if (died)
        {
            ForgeCore.EnemyPuppet puppet = foe.Puppet;
            if (puppet != null && puppet.Held && !foe.Parked && puppet.Die())
            {
                // Stamped with the current unscaled time, which CorpseBook.Due later compares with
                // when hiding corpses.
                Corpses.Add(foe.Agent, ForgeCore.Frame.UnscaledTime);

                Foes.Remove(entity);
                return;
            }
        }

        Park(foe, forever: true);
        Foes.Remove(entity);
    }

    // Only a body standing in the recording takes what the recording says happens to it.
    private static ForgeCore.EnemyPuppet Live(int entity)
    {
        // A body counts as live only with a puppet that is held and not parked; every event method
        // silently drops its event otherwise.
        return Foes.TryGetValue(entity, out Foe foe) && !foe.Parked && foe.Puppet != null && foe.Puppet.Held
            ? foe.Puppet
            : null;
    }

    internal static void EnemyAttack(int entity, Enemies.ES_StateEnum state, Vector3 aim, int animation, float seconds)
    {
        Live(entity)?.Attack(state, aim, animation, seconds);
    }

    // Reaches a tentacle of the body at the recorded point; false when there is none to use.
    internal static bool EnemyTongue(int entity, int index, Vector3 at)
    {
        ForgeCore.EnemyPuppet shown = Live(entity);
        if (shown == null)
        {
            return false;
        }

        try
        {
            // The true argument includes tentacles on inactive children.
            Il2CppArrayBase<MovingEnemyTentacleBase> tongues = shown.Agent.GetComponentsInChildren<MovingEnemyTentacleBase>(true);
            if (tongues == null || tongues.Length == 0)
            {
                return false;
            }

            // The index is clamped, so index 5 on a body with three tentacles uses the last one
            // (2), and a negative index uses the first.
            tongues[Math.Clamp(index, 0, tongues.Length - 1)].Attack(at, _nothing ??= (Il2CppSystem.Action)new Action(() => { }));
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Logger.ErrorOnce("A puppet enemy could not reach out with its tongue: " + ex.Message);
            return false;
        }
    }

    internal static void EnemyLimb(int entity, ulong limb)
    {
        // An out-of-range limb is logged once but still passed to the puppet below.
        if (limb > WorldState.MaxLimbId)
        {
            Plugin.Logger.ErrorOnce("An enemy lost limb " + limb + ", above the limb ids (0 to " + WorldState.MaxLimbId + ") a jump restores: it shows only while playing past it.");
        }

        if (!Foes.TryGetValue(entity, out Foe foe) || foe.Parked || foe.Puppet == null || !foe.Puppet.Held)
        {
            return;
        }

        // The cast is capped at int.MaxValue so that a huge id does not wrap to a negative int.
        // LimbsShown is set even when DestroyLimb fails, so MatchLimbs will not try that limb
        // again.
        if (!foe.Puppet.DestroyLimb((int)Math.Min(limb, int.MaxValue), feedbackOnly: false))
        {
            Skipped.Note("a puppet enemy has no limb to show destroyed", "data block " + foe.DataId + " limb " + limb);
        }

        foe.LimbsShown |= WorldState.LimbBit(limb);
    }

    // Where a limb of a shown body is; false when the body or limb is not there.
    internal static bool LimbPoint(int entity, ulong limb, out Vector3 point)
    {
        point = default;
        ForgeCore.EnemyPuppet shown = Live(entity);
        if (shown == null)
        {
            return false;
        }

        Il2CppReferenceArray<Dam_EnemyDamageLimb> limbs = shown.Agent.Damage.DamageLimbs;
        // A limb id at or past the array length has no point; the comparison stays in unsigned
        // values.
        if (limbs == null || limb >= (uint)limbs.Length)
        {
            return false;
        }

        Dam_EnemyDamageLimb part = limbs[(int)limb];
        if (part == null)
        {
            return false;
        }

        point = part.transform.position;
        return true;
    }

    internal static void EnemyHit(int entity, ES_HitreactType type, ImpactDirection direction, int animation)
    {
        Live(entity)?.Hitreact(type, direction, animation);
    }

    internal static void EnemyScream(int entity, int animation)
    {
        Live(entity)?.Scream(animation, 3f);
    }

    internal static void EnemyBeat(int entity, float strength, Vector3 sensed)
    {
        Live(entity)?.Heartbeat(strength, sensed);
    }

    internal static void EnemyFeelers(int entity, bool spread)
    {
        Live(entity)?.Feelers(spread);
    }

    // Hides a body; forever also disposes its puppet and despawns it.
    private static void Park(Foe foe, bool forever)
    {
        // A collected body is left as it is, and Parked stays false; callers remove the entry
        // anyway.
        if (foe.Agent == null || foe.Agent.WasCollected)
        {
            return;
        }

        // Feelers are pulled in immediately, before the object is deactivated.
        foe.Puppet?.Feelers(false, immediate: true);
        foe.Parked = true;
        foe.Agent.gameObject.SetActive(false);
        if (!forever)
        {
            return;
        }

        // Only a forever park disposes the puppet. It then despawns the body through its
        // replicator while the body is alive, and logs any failure once without rethrowing.
        foe.Puppet?.Dispose();
        try
        {
            if (foe.Agent.Alive)
            {
                foe.Agent.Sync?.Replicator?.Despawn();
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.ErrorOnce("A puppet enemy could not be taken out of the level: " + ex.Message);
        }
    }

    internal static string Inspect()
    {
        var sb = new System.Text.StringBuilder();
        int active = 0;
        var byId = new Dictionary<uint, int>();
        foreach (Enemies.EnemyAgent agent in UnityEngine.Object.FindObjectsOfType<Enemies.EnemyAgent>())
        {
            if (agent == null)
            {
                continue;
            }

            active++;
            // GetValueOrDefault gives 0 the first time a data id appears, so the count starts at
            // 1.
            byId[agent.EnemyDataID] = byId.GetValueOrDefault(agent.EnemyDataID) + 1;
        }

        sb.Append("foes ").Append(Foes.Count).Append(" parked ").Append(ParkedCount).Append(" corpses ").Append(Corpses.Count).Append(" active agents ").Append(active).Append(" by type ")
            .Append(string.Join(",", System.Linq.Enumerable.Select(byId, p => p.Key + ":" + p.Value)));
        foreach ((int entity, Foe foe) in Foes)
        {
            // Only foes with these two data ids get a line of their own.
            if (foe.DataId != 29 && foe.DataId != 36)
            {
                continue;
            }

            if (foe.Agent == null)
            {
                continue;
            }

            sb.Append("\nbig ").Append(entity).Append(" type ").Append(foe.DataId).Append(" parked ").Append(foe.Parked).Append(" at ").Append(foe.Agent.Position);
        }

        foreach ((int slot, StandIn stand) in StandIns)
        {
            sb.Append("\nslot ").Append(slot).Append(' ').Append(Recorded.Holder(slot).Name)
                .Append(" stand-in held ").Append(stand.Held).Append(" visible ").Append(stand.Visible)
                .Append(" holds ").Append(stand.HeldName);
            if (stand.Held && stand.Visible)
            {
                sb.Append(' ').Append(stand.Describe());
                foreach (int track in BodyStates.Recorded)
                {
                    int hash = stand.Animator.GetCurrentAnimatorStateInfo(track).shortNameHash;
                    // Animator state hashes are shown by name where BodyStates knows them,
                    // otherwise as the raw hash.
                    sb.Append(" L").Append(track).Append('=').Append(BodyStates.Name(hash) ?? hash.ToString());
                }
            }
        }

        return sb.ToString();
    }

    // Reads which inventory slot a player holds from the recorded status and picks the
    // gear or item line to show, falling back to the last known gear.
    private static void NoteWield(int slot, WorldState state)
    {
        byte[] status = state.PlayerStatus[slot];
        if (status == null)
        {
            return;
        }

        // The first two values of the status payload are read and discarded; the third is the
        // inventory slot in the hands.
        PayloadReader reader = PayloadReader.Over(status);
        reader.U();
        reader.U();
        var wield = (Player.InventorySlot)(byte)reader.U();
        string loadout = Recorded.Holder(slot).Loadout;
        bool gear = IsGear((byte)wield);
        // A gear slot that has no gear line in the loadout is treated as not gear, so the code
        // falls through to an item or to the last known gear.
        if (gear && Recorded.GearLineOf(loadout, (byte)wield).Length == 0)
        {
            if (MissingWield[slot] != (byte)wield)
            {
                MissingWield[slot] = (byte)wield;
                Skipped.Note("a player's gear in the hands is not in the recording; the last known gear is shown",
                    "player " + (slot + 1) + " slot " + wield);
            }

            gear = false;
        }

        ref PlayerKit kit = ref state.PlayerKits[slot];
        // An item id comes only from a known kit, and only for the pack, consumable and carry
        // slots; every other slot gives 0.
        uint item = !kit.Known
            ? 0u
            : wield switch
            {
                Player.InventorySlot.ResourcePack => kit.PackItem,
                Player.InventorySlot.Consumable => kit.ConsumableItem,
                Player.InventorySlot.InLevelCarry => kit.CarryItem,
                _ => 0u,
            };

        if (gear)
        {
            Wielded[slot] = (byte)wield;
            WieldLine[slot] = Recorded.GearLineOf(loadout, (byte)wield);
            return;
        }

        if (item != 0u)
        {
            Wielded[slot] = (byte)wield;
            WieldLine[slot] = StandIn.ItemLine(item);
            return;
        }

        // With neither gear nor an item, the current value is kept if it is already a gear slot
        // above 0. Otherwise it becomes the first gear with a line. For example, a missing melee
        // line, no item and a prior -1 end up on FirstKnownGear.
        if (Wielded[slot] <= 0 || !IsGear(Wielded[slot]))
        {
            Wielded[slot] = FirstKnownGear(slot);
            WieldLine[slot] = Recorded.GearLineOf(loadout, Wielded[slot]);
        }
    }

    private static bool IsGear(int wield)
    {
        var kind = (Player.InventorySlot)(byte)wield;
        return kind is Player.InventorySlot.GearStandard or Player.InventorySlot.GearSpecial
            or Player.InventorySlot.GearMelee or Player.InventorySlot.GearClass;
    }

    /// <summary>
    /// Follows the order of Recorded.GearSlots. If none has a line, it returns GearStandard even
    /// though that line is empty.
    /// </summary>
    private static int FirstKnownGear(int slot)
    {
        foreach (Player.InventorySlot kind in Recorded.GearSlots)
        {
            if (Recorded.GearLineOf(Recorded.Holder(slot).Loadout, (byte)kind).Length > 0)
            {
                return (byte)kind;
            }
        }

        return (byte)Player.InventorySlot.GearStandard;
    }

    internal static UnityEngine.Transform EnemyRoot(int entity) => Live(entity)?.Agent.transform;

    internal static Enemies.EnemyAgent EnemyAgent(int entity) => Live(entity)?.Agent;

    /// <summary>
    /// The slot is masked with &amp; 3, so slot 5 reads slot 1.
    /// </summary>
    internal static int WieldedOf(int slot) => Wielded[slot & 3];
    internal static StandIn StandInOf(int slot) => StandIns.TryGetValue(slot & 3, out StandIn s) && s.Held ? s : null;
    internal static UnityEngine.Animator AnimatorOf(int slot)
    {
        StandIn s = StandInOf(slot);
        return s != null && s.Visible ? s.Animator : null;
    }
    internal static UnityEngine.GameObject BodyOf(int slot) => StandInOf(slot)?.Body;

    // After a jump every corpse is hidden and every shown puppet settles and stops its
    // feelers and sounds; the recording refires whichever are still needed.
    internal static void Jumped()
    {
        try
        {
            // Corpses are hidden at once instead of waiting for their due time.
            Corpses.All(HideCorpse);
            _landed = true;

            foreach (Foe foe in Foes.Values)
            {
                // Wake timers reset for every foe, parked ones included, so a wake-up seen after
                // the jump times its hold from that frame.
                foe.WakeSeenMs = NotWaking;
                if (foe.Parked)
                {
                    continue;
                }

                ForgeCore.EnemyPuppet puppet = foe.Puppet;
                if (puppet == null || !puppet.Held)
                {
                    continue;
                }

                puppet.Settle();
                puppet.Feelers(false, immediate: true);
                puppet.Agent.Sound?.Stop();
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.ErrorOnce("The puppets' actions and sounds could not be stopped after a jump: " + ex.Message);
        }
    }

    internal static void Clear()
    {
        foreach (Foe foe in Foes.Values)
        {
            foe.Puppet?.Dispose();
        }

        Corpses.All(HideCorpse);
        foreach (StandIn stand in StandIns.Values)
        {
            stand.Dispose();
        }

        StandIns.Clear();
        _landed = false;
        Array.Clear(_retryAt);
        Foes.Clear();
        MissingTypes.Clear();
        SpawnRetryAt.Clear();
        SpawnFailures.Clear();
        Array.Fill(Wielded, -1);
        Array.Fill(WieldLine, "");
        Array.Fill(MissingWield, -1);
    }

    /// <summary>
    /// Adds the native pointer of each puppet body that the game has not collected to the caller's
    /// set.
    /// </summary>
    internal static void CollectEnemies(HashSet<nint> into)
    {
        foreach (Foe foe in Foes.Values)
        {
            if (foe.Agent != null && !foe.Agent.WasCollected)
            {
                into.Add(foe.Agent.Pointer);
            }
        }
    }

    /// <summary>
    /// Corpses are hidden before the enemy pass. seconds is the frame step used for enemy
    /// smoothing, while SyncPlayers reads its own unscaled delta.
    /// </summary>
    internal static void Sync(WorldState state, uint nowMs, int follow, bool eyes,
        Vector3? view, float rate, float seconds, IReadOnlyList<PlayerEntry> recorded)
    {
        Corpses.Due(ForgeCore.Frame.UnscaledTime, HideCorpse);
        SyncEnemies(state, nowMs, follow, view, rate, seconds);
        SyncPlayers(state, nowMs, follow, eyes, rate, recorded);
        Deployables.Frame(nowMs);
        Deployables.World(state);
    }

    private static void SyncEnemies(WorldState state, uint nowMs, int follow, Vector3? view,
        float rate, float seconds)
    {
        // located is true when the followed player has a place at nowMs or a view is given. When
        // it is false, every distance test below is skipped, and only SpawnsPerFrame limits
        // spawning.
        bool located = state.Place(follow, nowMs, out float fx, out float fy, out float fz,
            out float _, out float _, out float _, out float _) || view != null;
        // An explicit view point takes precedence over the followed player's place.
        Vector3 near = view ?? new Vector3(fx, fy, fz);
        // The dimension is 0 when the followed player's place is unknown.
        int dimension = ReplayExtras.Place(state, follow, out PlayerPlace place) ? place.Dimension : 0;

        int spawned = 0;
        Remove.Clear();
        foreach ((int entity, Foe foe) in Foes)
        {
            // A body is dropped for good when its entity is gone from the recording, now carries a
            // different data id, or has been collected.
            if (!state.Enemies.TryGetValue(entity, out (ulong DataId, ulong Dimension, float Max) kept) || kept.DataId != foe.DataId
                || foe.Agent == null || foe.Agent.WasCollected)
            {
                Park(foe, forever: true);
                Remove.Add(entity);
                continue;
            }

            // An enemy in another dimension than the followed player is taken away.
            if ((int)kept.Dimension != dimension)
            {
                Park(foe, forever: true);
                Remove.Add(entity);
                continue;
            }

            // A shown body that lost its puppet gets a new one; parked bodies get theirs only when
            // they return.
            if (foe.Puppet == null && !foe.Parked)
            {
                foe.Puppet = ForgeCore.Puppets.Enemy(foe.Agent, "EvtaNix.ForgeReplay");
            }

            // Too far from the viewer: hidden until a player comes near again.
            if (located && state.Place(entity, nowMs, out float x, out float y, out float z,
                    out float _, out float _, out float _, out float _)
                && Vector3.Distance(near, new Vector3(x, y, z)) > DropRadius && !foe.Parked)
            {
                Park(foe, forever: false);
            }
        }

        foreach (int entity in Remove)
        {
            Foes.Remove(entity);
        }

        // The course node is kept across spawn attempts in this pass and passed by ref to
        // CourseNodeIn.
        AIGraph.AIG_CourseNode node = null;
        foreach ((int entity, (ulong dataId, ulong inDimension, float) kept) in state.Enemies)
        {
            // Enemies not shown at nowMs, or in another dimension, are skipped; their bodies were
            // already parked above.
            if (!state.Shown(entity, nowMs, out float x, out float y, out float z,
                out float qx, out float qy, out float qz, out float qw) || (int)kept.inDimension != dimension)
            {
                continue;
            }

            var spot = new Vector3(x, y, z);
            var facing = new Quaternion(qx, qy, qz, qw);
            if (!Foes.TryGetValue(entity, out Foe foe))
            {
                // Not spawned until a player is near, spread over frames, with a retry cooldown.
                if ((located && Vector3.Distance(near, spot) > SpawnRadius) || spawned >= SpawnsPerFrame || MissingTypes.Contains(kept.dataId))
                {
                    continue;
                }

                if (GameData.GameDataBlockBase<EnemyDataBlock>.GetBlock((uint)kept.dataId) == null)
                {
                    MissingTypes.Add(kept.dataId);
                    Skipped.Note("an enemy type this game does not have", "enemy data block " + kept.dataId);
                    continue;
                }

                if (SpawnRetryAt.TryGetValue(entity, out float when) && ForgeCore.Frame.UnscaledTime < when)
                {
                    continue;
                }

                // A missing dimension or course node within 2 units records a failure and starts
                // the retry cooldown.
                if (!ForgeCore.Level.HasDimension(dimension)
                    || !ForgeCore.Level.CourseNodeIn(dimension, spot, 2f, ref node)
                    || node == null)
                {
                    SpawnFailed(entity, "no place to stand in its dimension", kept.dataId);
                    continue;
                }

                // The body spawns in hibernate mode at the recorded spot and facing.
                Enemies.EnemyAgent body = Enemies.EnemyAllocator.Current.SpawnEnemy((uint)kept.dataId, node, Agents.AgentMode.Hibernate, spot, facing, null, -1);
                if (body == null)
                {
                    SpawnFailed(entity, "the game made nothing", kept.dataId);
                    continue;
                }

                // Only successful spawns count, so failures use none of the budget. With six new
                // enemies in range, four spawn this frame and two spawn on the next.
                spawned++;
                SpawnRetryAt.Remove(entity);
                SpawnFailures.Remove(entity);
                foe = new Foe { Agent = body, DataId = kept.dataId };
                Foes[entity] = foe;

                foe.Puppet = ForgeCore.Puppets.Enemy(body, "EvtaNix.ForgeReplay");
            }

            // A parked body is reactivated only within SpawnRadius, the smaller of the two radii.
            if (foe.Parked)
            {
                // Only a body a player is near returns.
                if (located && Vector3.Distance(near, spot) > SpawnRadius)
                {
                    continue;
                }

                foe.Agent.gameObject.SetActive(true);
                foe.Parked = false;
                if (foe.Puppet == null)
                {
                    foe.Puppet = ForgeCore.Puppets.Enemy(foe.Agent, "EvtaNix.ForgeReplay");
                }
            }

            if (foe.Puppet == null || !foe.Puppet.Held)
            {
                continue;
            }

            // MatchLimbs may despawn the foe and remove it from Foes, in which case nothing more
            // is applied this frame.
            if (!MatchLimbs(entity, foe, state.LimbsGone[entity]))
            {
                continue;
            }

            foe.Puppet.Rate = rate;

            var locomotion = (Enemies.ES_StateEnum)state.EnemyLocomotion[entity];
            if (locomotion != Enemies.ES_StateEnum.None)
            {
                int layer = entity;
                bool pin = false;
                // The first frame of a wake-up stores nowMs. Until the hold runs out, the state is
                // replaced by CustomAnimation. For example, seen at 5000 ms with a hold of 800,
                // the custom animation plays until 5800 and HibernateSearch follows. The wake-up
                // also supplies the layer and pin.
                if (locomotion == Enemies.ES_StateEnum.HibernateSearch && ReplayExtras.WakeUp(state, entity, out (bool Pin, int Layer, uint Hold) wake))
                {
                    if (foe.WakeSeenMs == NotWaking)
                    {
                        foe.WakeSeenMs = nowMs;
                    }

                    // The wake-up is held for its recorded time before the state moves on.
                    bool opening = nowMs < foe.WakeSeenMs + wake.Hold;
                    if (opening)
                    {
                        locomotion = Enemies.ES_StateEnum.CustomAnimation;
                    }

                    layer = wake.Layer;
                    pin = wake.Pin;
                }
                else
                {
                    // Any other state clears the timer, so the next wake-up is timed afresh.
                    foe.WakeSeenMs = NotWaking;
                }

                foe.Puppet.Stance(locomotion, layer, pin);
            }

            if (ReplayExtras.Mind(state, entity, out EnemyMind mind))
            {
                foe.Puppet.Detecting(mind.Detecting);
            }

            Vector3 velocity = Recorded.Velocity(state, entity, nowMs);
            // Exponential smoothing with a 0.12 s time constant that does not depend on frame
            // rate. At 1/60 s the blend is 1 − e^(−0.139) ≈ 0.13 per frame; after 0.12 s it
            // reaches about 0.63.
            foe.Smoothed = Vector3.Lerp(foe.Smoothed, velocity, 1f - Mathf.Exp(-seconds / 0.12f));
            velocity = foe.Smoothed;

            foe.Puppet.Drive(spot, facing, velocity);
        }
    }

    // Gives the recorded players stand-in bodies and drives them from the recording: dressed in
    // their outfit and look, holding what their status says, lamp as their kit says, layers as
    // recorded, and placed, turned and moving as their pose says.
    private static void SyncPlayers(WorldState state, uint nowMs, int follow, bool eyes, float rate,
        IReadOnlyList<PlayerEntry> recorded)
    {
        float seconds = ForgeCore.Frame.UnscaledDeltaTime;
        // The first frame after a jump takes every pose and layer at once.
        bool jumped = _landed;
        _landed = false;
        for (int slot = 0; slot < 4; slot++)
        {
            bool present = state.Shown(slot, nowMs, out float x, out float y, out float z,
                out float qx, out float qy, out float qz, out float qw);
            if (!StandIns.TryGetValue(slot, out StandIn stand) || !stand.Held)
            {
                // Bodies are made for the header's players, so they stand ready before playback
                // starts, and for anyone who joined later once they stand in the level.
                bool listed = false;
                // A slot is listed when any header entry names it. Such a slot gets a body even
                // while it is not yet present.
                foreach (PlayerEntry entry in recorded) listed |= entry.Slot == slot;
                if ((!present && !listed) || (stand = MakeStandIn(slot)) == null) continue;
            }

            // An empty slot shows nothing, and the followed player is not drawn over the eyes the
            // view looks through.
            stand.Visible = present && !(eyes && slot == follow);
            if (!present) continue;
            NoteWield(slot, state);
            string loadout = Recorded.LoadoutOf(slot);
            stand.Dress(slot, Recorded.OutfitOf(loadout), Recorded.LookOf(loadout));
            // Nothing is put in the hands until NoteWield has set a wield value of 0 or more.
            if (Wielded[slot] >= 0) stand.Hold(Wielded[slot], WieldLine[slot]);
            stand.Lamp(state.PlayerKits[slot].Flashlight);
            // Layers go first, so a paused body takes them when Pose updates it. Weights are
            // recorded in tenths and fades in milliseconds.
            foreach (int layer in BodyStates.Recorded)
                if (ReplayExtras.AnimLayer(state, slot, layer, out BodyLayer played))
                    stand.Play(layer, played.State, played.StartMs, nowMs, played.FadeMs / 1000f, played.Weight / 10f, jumped, seconds);
            // The recorded rotation is the look's, so its forward is where the player looks.
            stand.Pose(new Vector3(x, y, z), new Quaternion(qx, qy, qz, qw) * Vector3.forward, state.PlayerForward[slot],
                state.PlayerRight[slot], state.PlayerCrouch[slot], state.PlayerAimPitch[slot], rate, seconds, jumped);
        }
    }

    // A stand-in copied from the local player's rig. One that cannot be made is noted and tried
    // again after MakeRetrySeconds rather than every frame.
    private static StandIn MakeStandIn(int slot)
    {
        if (ForgeCore.Frame.UnscaledTime < _retryAt[slot] || ForgeCore.Players.Local is not { } local) return null;
        if (StandIns.Remove(slot, out StandIn gone)) gone.Dispose();
        StandIn made = StandIn.Make(local, Skipped.Note, out string why);
        if (made != null) return StandIns[slot] = made;
        // On failure the slot waits MakeRetrySeconds before the next try, and the reason goes to
        // Skipped.
        _retryAt[slot] = ForgeCore.Frame.UnscaledTime + MakeRetrySeconds;
        Skipped.Note("a recorded player's stand-in body could not be made", why);
        return null;
    }

    private static void SpawnFailed(int entity, string why, ulong dataId)
    {
        // A later failure overwrites the reason kept for the entity.
        SpawnFailures[entity] = (why, dataId);

        // Retried, but not every frame.
        SpawnRetryAt[entity] = ForgeCore.Frame.UnscaledTime + SpawnRetrySeconds;
    }

    private static void NoteUnshown(int entity, string why, ulong dataId)
    {
        Skipped.Note("a recorded enemy could not be shown: " + why, "enemy data block " + dataId + " (entity " + entity + ")");
    }

    // Enemies whose spawn is still failing are noted when this data clears.
    internal static void ReportUnshown()
    {
        foreach ((int entity, (string Why, ulong DataId) asked) in SpawnFailures)
        {
            NoteUnshown(entity, asked.Why, asked.DataId);
        }

        SpawnFailures.Clear();
        SpawnRetryAt.Clear();
    }

    // Equal masks pass. A limb shown as lost that the recording no longer has lost sets the
    // body aside; newly lost limbs are shown.
    private static bool MatchLimbs(int entity, Foe foe, ulong lost)
    {
        if (foe.LimbsShown == lost)
        {
            return true;
        }

        if ((foe.LimbsShown & ~lost) != 0)
        {
            Park(foe, forever: true);
            Foes.Remove(entity);
            return false;
        }

        // Bits lost in the recording but not yet shown; each is destroyed with feedbackOnly set to
        // true and then marked as shown, even when the puppet has no such limb.
        ulong due = lost & ~foe.LimbsShown;
        for (int bit = 0; bit < 64; bit++)
        {
            ulong one = 1UL << bit;
            if ((due & one) == 0)
            {
                continue;
            }

            if (!foe.Puppet.DestroyLimb(bit, feedbackOnly: true))
            {
                Skipped.Note("a puppet enemy has no limb to show destroyed",
                    "data block " + foe.DataId + " limb " + bit);
            }

            foe.LimbsShown |= one;
        }

        return true;
    }
}
