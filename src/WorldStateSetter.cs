using System;
using System.Collections.Generic;
using System.Linq;
using ChainedPuzzles;
using Il2CppInterop.Runtime.InteropTypes;
using Player;
using System.Text;
using GameData;
using LevelGeneration;
using UnityEngine;

namespace ForgeReplay;

/// <summary>
/// Puts the level's machines back the way they were recorded: doors, generators, pickups, scans and the
/// other level devices. Each is found again by its key or, failing that, by its place.
/// </summary>
internal sealed class WorldStateSetter
{
    /// <summary>
    /// This is the furthest a match may lie from the place it is searched at, in world units. It
    /// applies to every search in this class.
    /// </summary>
    private const float Reach = 3f;

    /// <summary>
    /// This is true only for keyed rows that were reached once and lay past count at the last
    /// Spawns call.
    /// </summary>
    internal bool NotSpawnedYet(ulong key) => _later.Contains(key);

    internal int Done { get; private set; }
    internal int Refused { get; private set; }

    /// <summary>
    /// Later pickup searches for this key look at this place instead of the place passed in.
    /// </summary>
    internal void Home(ulong key, Vector3 at) => _home[key] = at;

    internal Vector3? Home(ulong key) => _home.TryGetValue(key, out Vector3 at) ? at : null;

    internal LG_PickupItem_Sync? Known(ulong key) => _itemByKey.TryGetValue(key, out LG_PickupItem_Sync known) &&
        known != null && !known.WasCollected ? known : null;

    private LG_SecurityDoor[]? _security;
    private LG_WeakDoor[]? _weak;
    private LG_PowerGenerator_Core[]? _generators;
    private List<LG_PickupItem_Sync>? _items;
    private ChainedPuzzleInstance[]? _puzzles;
    private CP_Bioscan_Core[]? _scans;
    private LG_ResourceContainer_Sync[]? _containers;
    private LG_WardenObjective_Reactor[]? _reactors;
    private LG_WeakLock[]? _locks;
    private CP_Cluster_Core[]? _clusters;
    private LG_DisinfectionStation[]? _stations;
    /// <summary>
    /// This is keyed by native pointer, and it holds the last status applied to each station.
    /// </summary>
    private readonly Dictionary<nint, eDisinfectionStationStatus> _stationStatus = [];

    private enum SpawnOutcome : byte { Done, Retry, Failed }

    // Some machines belong to the part of the level nobody has gone into yet, and a machine that is
    // asleep is not in any list a search would walk. Looked for again now and then, they are found.
    private const float RequerySeconds = 5f;
    private float _requeryAt;

    /// <summary>
    /// A placed pickup closer than this to its recorded place is left where it is.
    /// </summary>
    private const float PlaceTolerance = 0.3f;
    private const int PickupModeIsTheRecordedOne = 1;
    private readonly Dictionary<ulong, LG_PickupItem_Sync> _itemByKey = [];
    /// <summary>
    /// These are pickups already bound to a key or marked as taken. They are never bound to another
    /// key.
    /// </summary>
    private readonly HashSet<nint> _matched = [];
    /// <summary>
    /// _spawned, _tried, _visible and _spawnKey are parallel lists indexed by spawn row. They only
    /// grow, and they are cleared by Reset.
    /// </summary>
    private readonly List<GameObject?> _spawned = [];
    private readonly List<bool> _tried = [];
    private readonly List<bool> _visible = [];
    private readonly List<ulong> _spawnKey = [];
    private readonly HashSet<ulong> _later = [];
    private readonly Dictionary<ulong, Vector3> _home = [];
    private readonly Dictionary<nint, (Component Door, GameObject Side, eDoorStatus Status)> _asleep = [];
    /// <summary>
    /// This list is static and is shared by every instance. It is only a scratch list for
    /// WakeDoors.
    /// </summary>
    private static readonly List<nint> Woken = [];

    private LG_BulkheadDoorController_Core[]? _bulkheads;
    private LG_HSUActivator_Core[]? _hsus;
    private LG_DimensionPortal[]? _portals;
    private LG_PowerGeneratorCluster[]? _generatorClusters;
    private HeavyFogRepellerGlobalState[]? _turbines;
    private CP_BasicMovable[]? _movables;
    /// <summary>
    /// The same key is bound separately under each kind.
    /// </summary>
    private readonly Dictionary<ValueTuple<ushort, ulong>, Component> _kept = [];
    private static bool _musicHeld;
    private static MUS_State _music;
    private static float _musicCheckAt;
    private const float MusicCheckSeconds = 1f;

    private void PutDoor(Component door, eDoorStatus status, bool instant)
    {
        GameObject side = door.gameObject;
        if (!side.activeInHierarchy)
        {
            // A door on an inactive object is parked with its latest status, which replaces any
            // earlier one. WakeDoors applies it later.
            _asleep[door.Pointer] = (door, side, status);
            return;
        }
        // Applying a status directly drops any parked one, so a stale status is not put back when
        // the door wakes.
        _asleep.Remove(door.Pointer);
        if (door is LG_SecurityDoor security) ForgeCore.WorldStates.Door(security, status, instant);
        else if (door is LG_WeakDoor weak) ForgeCore.WorldStates.Door(weak, status, instant);
    }

    internal void WakeDoors()
    {
        if (_asleep.Count == 0) return;
        Woken.Clear();
        // Keys are gathered first and removed afterwards, because the dictionary cannot change
        // while it is being walked.
        foreach ((nint key, (Component door, GameObject side, eDoorStatus _)) in _asleep)
            if (door == null || door.WasCollected || side == null || side.activeInHierarchy)
                Woken.Add(key);
        foreach (nint key in Woken)
        {
            (Component door, _, eDoorStatus status) = _asleep[key];
            _asleep.Remove(key);
            if (door != null && !door.WasCollected) PutDoor(door, status, instant: true);
        }
    }

    /// <summary>
    /// A new run is a new level, so the search for doors and pickups starts again from nothing.
    /// </summary>
    internal void Reset()
    {
        _asleep.Clear();
        ForgetLists();
        _stationStatus.Clear();
        _requeryAt = 0f;
        _itemByKey.Clear();
        _home.Clear();
        _kept.Clear();
        _matched.Clear();
        _spawned.Clear();
        _tried.Clear();
        _visible.Clear();
        _spawnKey.Clear();
        _later.Clear();
        Done = Refused = 0;
        _censusReread = false;
        // The game's music logic is switched back on only if this class switched it off.
        if (_musicHeld && DramaManager.Current != null) DramaManager.Current.enabled = true;
        if (_musicHeld && MusicManager.Current != null) MusicManager.Current.enabled = true;
        _musicHeld = false;
    }

    /// <summary>
    /// The level changed after the lists were looked up -- a scan folded away, machines from another
    /// zone switched on, new pickups dropped in -- so they are looked up afresh.
    /// </summary>
    private void ForgetLists()
    {
        // Bindings in _kept, _itemByKey and _matched are kept, so machines already found stay
        // found after a re-read.
        _bulkheads = null;
        _hsus = null;
        _portals = null;
        _generatorClusters = null;
        _turbines = null;
        _movables = null;
        _security = null;
        _weak = null;
        _generators = null;
        _items = null;
        _puzzles = null;
        _scans = null;
        _containers = null;
        _reactors = null;
        _locks = null;
        _clusters = null;
        _stations = null;
    }

    public bool Set(ushort kind, ulong key, Vector3 near, ulong state, ulong extra, bool instant)
    {
        bool applied = Apply(kind, key, near, state, extra, instant);
        // One failed set earns at most one re-read of every list, and only once per RequerySeconds
        // of unscaled time. _requeryAt starts at 0, so the first failure in a run re-reads at
        // once.
        if (!applied && Time.unscaledTime >= _requeryAt)
        {
            // Failures inside the next five seconds fall straight through to Refused without a
            // fresh search.
            _requeryAt = Time.unscaledTime + RequerySeconds;
            ForgetLists();
            applied = Apply(kind, key, near, state, extra, instant);
        }
        if (applied) Done++; else Refused++;
        return applied;
    }

    private bool Apply(ushort kind, ulong key, Vector3 near, ulong state, ulong extra, bool instant)
    {
        switch (kind)
        {
            case EventKind.Door:
                // A door found once is kept under its key; otherwise the nearer of the nearest security
                // door and the nearest weak door is taken.
                Component known = Kept(kind, key);
                if (known is LG_SecurityDoor || known is LG_WeakDoor)
                {
                    // Only the low byte of state is used as the status.
                    PutDoor(known, (eDoorStatus)(byte)state, instant);
                    return true;
                }
                _security ??= UnityEngine.Object.FindObjectsOfType<LG_SecurityDoor>();
                _weak ??= UnityEngine.Object.FindObjectsOfType<LG_WeakDoor>();
                LG_SecurityDoor? security = Nearest(_security, near, out float securityDistance);
                LG_WeakDoor? weak = Nearest(_weak, near, out float weakDistance);
                // On equal distance the security door wins.
                if (security != null && (weak == null || securityDistance <= weakDistance))
                {
                    _kept[new ValueTuple<ushort, ulong>(kind, key)] = security;
                    PutDoor(security, (eDoorStatus)(byte)state, instant);
                    return true;
                }
                if (weak != null)
                {
                    _kept[new ValueTuple<ushort, ulong>(kind, key)] = weak;
                    PutDoor(weak, (eDoorStatus)(byte)state, instant);
                    return true;
                }
                return false;

            case EventKind.Generator:
                _generators ??= UnityEngine.Object.FindObjectsOfType<LG_PowerGenerator_Core>();
                LG_PowerGenerator_Core? generator = Found(kind, key, _generators, near);
                if (generator == null) return false;
                ForgeCore.WorldStates.Generator(generator, (ePowerGeneratorStatus)(byte)state, instant);
                return true;

            case EventKind.Pickup:
                LG_PickupItem_Sync? pickup = Item(key, near);
                if (pickup == null) return false;
                // A pickup placed in the level is moved back to its recorded place when it has drifted
                // away from it.
                ePickupItemStatus status = (ePickupItemStatus)(byte)state;
                ForgeCore.WorldStates.Item(pickup, status, instant,
                    status == ePickupItemStatus.PlacedInLevel &&
                        Vector3.Distance(pickup.transform.position, near) > PlaceTolerance ? near : null);
                return true;

            case EventKind.Puzzle:
                _puzzles ??= UnityEngine.Object.FindObjectsOfType<ChainedPuzzleInstance>();
                ChainedPuzzleInstance? puzzle = Found(kind, key, _puzzles, near);
                if (puzzle == null) return false;
                ForgeCore.WorldStates.Puzzle(puzzle, (eChainedPuzzleStatus)(byte)state, instant);
                return true;

            case EventKind.Scan:
                _scans ??= UnityEngine.Object.FindObjectsOfType<CP_Bioscan_Core>();
                CP_Bioscan_Core? scan = Found(kind, key, _scans, near);
                if (scan == null) return false;
                // The low byte is the progress in hundredths, the next four bits mark the players in the
                // scan, and the four above them are a count.
                var scanned = new Il2CppSystem.Collections.Generic.List<PlayerAgent>();
                for (int player = 0; player < 4; player++)
                    if ((extra >> 8 + player & 1UL) != 0)
                    {
                        PlayerAgent? who = ForgeCore.Players.Local;   // the local player stands in for each
                        if (who != null) scanned.Add(who);
                    }
                // Worked example: an extra of 0x1332 gives progress 0x32 = 50, so 0.5; bits 8 and
                // 9 are set, so the local player goes into the list twice; the count is 1.
                ForgeCore.WorldStates.Scan(scan, (eBioscanStatus)(byte)state, (float)(extra & 0xFF) / 100f, scanned,
                    (int)(extra >> 12 & 0xF), instant);
                return true;

            case EventKind.Container:
                _containers ??= UnityEngine.Object.FindObjectsOfType<LG_ResourceContainer_Sync>();
                LG_ResourceContainer_Sync? container = Found(kind, key, _containers, near);
                if (container == null) return false;
                ForgeCore.WorldStates.Container(container, (eResourceContainerStatus)state, instant);
                return true;

            case EventKind.WardenReactor:
                _reactors ??= UnityEngine.Object.FindObjectsOfType<LG_WardenObjective_Reactor>();
                LG_WardenObjective_Reactor? reactor = Found(kind, key, _reactors, near);
                if (reactor == null) return false;
                // For example, an extra of 250 gives 2.5.
                ForgeCore.WorldStates.Reactor(reactor, (eReactorStatus)state, extra / 100f, instant);
                return true;

            case EventKind.Music:
                // The game's own music logic would switch the music back, so it is held off while the
                // recorded state plays.
                SetMusic((MUS_State)state);
                return true;

            case EventKind.WeakLock:
                _locks ??= UnityEngine.Object.FindObjectsOfType<LG_WeakLock>();
                LG_WeakLock? weakLock = Found(kind, key, _locks, near);
                if (weakLock == null) return false;
                ForgeCore.WorldStates.WeakLock(weakLock, (eWeakLockStatus)(byte)state,
                    (extra & 1) == 1, instant);
                return true;

            case EventKind.Cluster:
                _clusters ??= UnityEngine.Object.FindObjectsOfType<CP_Cluster_Core>();
                CP_Cluster_Core? cluster = Found(kind, key, _clusters, near);
                return cluster != null && ForgeCore.WorldStates.Cluster(cluster,
                    (eClusterStatus)(byte)state, (float)extra / 100f, instant);

            case EventKind.Disinfection:
                _stations ??= UnityEngine.Object.FindObjectsOfType<LG_DisinfectionStation>();
                LG_DisinfectionStation? station = Found(kind, key, _stations, near);
                if (station == null) return false;
                var disinfected = (eDisinfectionStationStatus)(byte)state;
                // The status last applied to this station is passed as the previous one. The first
                // time a station is seen, that is the enum's default.
                _stationStatus.TryGetValue(station.Pointer, out eDisinfectionStationStatus was);
                ForgeCore.WorldStates.Disinfection(station, was, disinfected);
                _stationStatus[station.Pointer] = disinfected;
                return true;

            default:
                return Mechanism(kind, key, near, state, extra, instant);
        }
    }

    /// <summary>
    /// Bulkheads, HSUs, portals, generator clusters, fog turbines, moving scans and spitters. Each is
    /// found by key or by place; a machine that throws is noted and refused.
    /// </summary>
    private bool Mechanism(ushort kind, ulong key, Vector3 near, ulong state, ulong extra, bool instant)
    {
        try
        {
            switch (kind)
            {
                case EventKind.Bulkhead:
                    if (Found(kind, key, _bulkheads ??= UnityEngine.Object.FindObjectsOfType<LG_BulkheadDoorController_Core>(), near)
                        is LG_BulkheadDoorController_Core bulkhead)
                        return ForgeCore.WorldStates.Bulkhead(bulkhead, (byte)state, instant);
                    return false;
                case EventKind.HSU:
                    if (Found(kind, key, _hsus ??= UnityEngine.Object.FindObjectsOfType<LG_HSUActivator_Core>(), near)
                        is LG_HSUActivator_Core hsu)
                        return ForgeCore.WorldStates.Hsu(hsu, (byte)state, (extra & 1) == 1, instant);
                    return false;
                case EventKind.Portal:
                    if (Found(kind, key, _portals ??= UnityEngine.Object.FindObjectsOfType<LG_DimensionPortal>(), near)
                        is LG_DimensionPortal portal)
                        return ForgeCore.WorldStates.Portal(portal, (byte)state, (extra & 1) == 1, (extra & 2) == 2, instant);
                    return false;
                case EventKind.GeneratorCluster:
                    if (Found(kind, key, _generatorClusters ??= UnityEngine.Object.FindObjectsOfType<LG_PowerGeneratorCluster>(), near)
                        is LG_PowerGeneratorCluster cluster)
                        return ForgeCore.WorldStates.GeneratorCluster(cluster, (int)state, instant);
                    return false;
                case EventKind.FogTurbine:
                    if (Found(kind, key, _turbines ??= LevelFind.All<HeavyFogRepellerGlobalState>(), near)
                        is not { } turbine) return false;
                    // A recorded low byte of 1 is passed on as 2, and every other value is passed
                    // as it is, so 0 stays 0 and 3 stays 3. The read side in MechanismOriginal
                    // does no such mapping.
                    byte byWarden = (byte)(extra & 0xFF) == 1 ? (byte)2 : (byte)(extra & 0xFF);
                    return ForgeCore.WorldStates.FogTurbine(turbine, (byte)state, byWarden, near, instant);
                case EventKind.ScanMove:
                    // The mover of the scan already kept under the same key, or else the nearest mover.
                    CP_BasicMovable? mover = ((Kept(EventKind.Scan, key) as CP_Bioscan_Core)?.GetComponent<CP_BasicMovable>())
                                             ?? Found(kind, key, MovingScans(), near);
                    return mover != null && ForgeCore.WorldStates.ScanMove(mover, state / 1000f, extra == 1, instant);
                case EventKind.SlimeSpitter:
                    if (SpitterAt(near) is not { } spitter) return false;
                    // State 0 changes nothing but still counts as applied once a spitter is found.
                    // 2 passes true, and any other non-zero value passes false.
                    if (state != 0) ForgeCore.WorldStates.Spitter(spitter, state == 2);
                    return true;
                default:
                    return false;
            }
        }
        catch (Exception ex)
        {
            // Only the machines in this method are guarded. The exception is noted, and Set counts
            // the result as refused.
            Skipped.Note("a level machine refused its recorded state", $"kind {kind}: {ex.Message}");
            return false;
        }
    }

    private CP_BasicMovable[] MovingScans() => _movables ??= UnityEngine.Object.FindObjectsOfType<CP_BasicMovable>();

    /// <summary>
    /// The nearest live spitter from the game's own list that lies within reach.
    /// </summary>
    private static InfectionSpitter? SpitterAt(Vector3 near)
    {
        Il2CppSystem.Collections.Generic.List<InfectionSpitter>? all = InfectionSpitter.s_allSpitters;
        if (all == null) return null;
        InfectionSpitter? nearest = null;
        float distance = Reach;
        for (int index = 0; index < all.Count; index++)
        {
            InfectionSpitter? spitter = all[index];
            if (spitter == null || spitter.WasCollected) continue;
            float sep = Vector3.Distance(spitter.m_position, near);
            if (sep <= distance) { nearest = spitter; distance = sep; }
        }
        return nearest;
    }

    /// <summary>
    /// How a machine stands right now, found by the same search the setter uses.
    /// </summary>
    public bool Original(ushort kind, Vector3 near, out ulong state, out ulong extra)
    {
        state = extra = 0;
        switch (kind)
        {
            // Doors are read by place only. Nothing is bound to a key here.
            case EventKind.Door:
                _security ??= UnityEngine.Object.FindObjectsOfType<LG_SecurityDoor>();
                _weak ??= UnityEngine.Object.FindObjectsOfType<LG_WeakDoor>();
                LG_SecurityDoor? security = Nearest(_security, near, out float securityDistance);
                LG_WeakDoor? weak = Nearest(_weak, near, out float weakDistance);
                if (security != null && (weak == null || securityDistance <= weakDistance))
                {
                    state = (ulong)security.LastStatus;
                    return true;
                }
                if (weak == null) return false;
                state = (ulong)weak.LastStatus;
                return true;

            case EventKind.WeakLock:
                LG_WeakLock? weakLock = Nearest(_locks ??= UnityEngine.Object.FindObjectsOfType<LG_WeakLock>(), near, out _);
                if (weakLock == null) return false;
                state = (ulong)weakLock.Status;
                return true;

            default:
                return MechanismOriginal(kind, near, out state, out extra);
        }
    }

    /// <summary>
    /// How one of the other level machines stands right now, under the search that writes it.
    /// </summary>
    private bool MechanismOriginal(ushort kind, Vector3 near, out ulong state, out ulong extra)
    {
        state = extra = 0;
        switch (kind)
        {
            case EventKind.Bulkhead:
                if (Nearest(_bulkheads ??= UnityEngine.Object.FindObjectsOfType<LG_BulkheadDoorController_Core>(), near, out _)
                        is not LG_BulkheadDoorController_Core bulkhead
                    || !ForgeCore.WorldStates.BulkheadStatus(bulkhead, out byte bulkheadState)) return false;
                state = bulkheadState;
                return true;
            case EventKind.HSU:
                if (Nearest(_hsus ??= UnityEngine.Object.FindObjectsOfType<LG_HSUActivator_Core>(), near, out _)
                        is not LG_HSUActivator_Core hsu
                    || !ForgeCore.WorldStates.HsuStatus(hsu, out byte hsuState, out bool powered)) return false;
                state = hsuState;
                extra = powered ? 1UL : 0UL;
                return true;
            case EventKind.Portal:
                if (Nearest(_portals ??= UnityEngine.Object.FindObjectsOfType<LG_DimensionPortal>(), near, out _)
                        is not LG_DimensionPortal portal
                    || !ForgeCore.WorldStates.PortalStatus(portal, out byte portalState, out bool horde, out bool invaded)) return false;
                state = portalState;
                // This is the same bit layout the Portal setter reads: bit 0 is horde and bit 1 is
                // invaded.
                extra = (horde ? 1UL : 0UL) | (invaded ? 2UL : 0UL);
                return true;
            case EventKind.GeneratorCluster:
                if (Nearest(_generatorClusters ??= UnityEngine.Object.FindObjectsOfType<LG_PowerGeneratorCluster>(), near, out _)
                        is not LG_PowerGeneratorCluster cluster
                    || !ForgeCore.WorldStates.GeneratorClusterStep(cluster, out int step)) return false;
                // A negative step is read as 0.
                state = (ulong)Math.Max(0, step);
                return true;
            case EventKind.FogTurbine:
                byte turbineState = 0, turbineByWarden = 0;
                Vector3 turbineAt = default;
                if (Nearest(_turbines ??= LevelFind.All<HeavyFogRepellerGlobalState>(), near, out _)
                        is not { } aTurbine
                    || !ForgeCore.WorldStates.FogTurbineState(aTurbine, ref turbineState, ref turbineByWarden, ref turbineAt)) return false;
                state = turbineState;
                extra = turbineByWarden;
                return true;
            case EventKind.ScanMove:
                if (Nearest(MovingScans(), near, out _) is not { } mover
                    || !ForgeCore.WorldStates.ScanMoveState(mover, out float progress, out bool moving)) return false;
                // The progress is clamped to [0, 1] and stored in thousandths, so 0.4567 is stored
                // as 457. The ScanMove setter divides by 1000 again.
                state = (ulong)Math.Round(Mathf.Clamp01(progress) * 1000f);
                extra = moving ? 1UL : 0UL;
                return true;
        }
        return false;
    }

    /// <summary>
    /// Spawns the recorded items up to count, each tried until it is placed or fails for good, and hides
    /// the ones whose rows lie past count, showing them again once the playback reaches them. Returns how
    /// many could not be placed for good.
    /// </summary>
    public int Spawns(IReadOnlyList<ItemSpawned> spawns, int count)
    {
        int failed = 0;
        _later.Clear();
        // The loop runs past count up to every row seen so far. Rows spawned earlier are then
        // hidden when playback moves back.
        for (int index = 0; index < Math.Max(count, _spawned.Count); index++)
        {
            if (index >= _spawned.Count) { _spawned.Add(null); _tried.Add(false); _visible.Add(true); _spawnKey.Add(0); }

            // A row past count is remembered by its key as not spawned yet.
            if (index < count) _spawnKey[index] = spawns[index].Key;
            else if (_spawnKey[index] != 0) _later.Add(_spawnKey[index]);
            if (index < count && !_tried[index])
            {
                // When binding fails, an AtOpen item falls through and is spawned instead.
                if (spawns[index].AtOpen && Bind(spawns[index]))
                {
                    // An item the level already had at open is bound to that pickup, not spawned a second time.
                    _tried[index] = true;
                    // A bound pickup was not made here, so _spawned stays null for it. The
                    // visibility step below never hides it.
                    continue;
                }
                SpawnOutcome outcome = Spawn(spawns[index], out GameObject? made);
                // A Retry leaves the row untried, so the next call spawns it again. Done and
                // Failed are final, so a failure is counted only once.
                _tried[index] = outcome != SpawnOutcome.Retry;
                _spawned[index] = made;
                if (outcome == SpawnOutcome.Failed) failed++;
            }

            // A spawned item is shown only while its row lies within count.
            GameObject? bag = _spawned[index];
            if (bag == null || bag.WasCollected) continue;
            bool visible = index < count;
            if (_visible[index] != visible) { _visible[index] = visible; bag.SetActive(visible); }
        }
        return failed;
    }

    /// <summary>
    /// Spawns one recorded ground pickup at its recorded place. Anything that is not a ground pickup, or
    /// has no item data block, is passed over.
    /// </summary>
    private SpawnOutcome Spawn(ItemSpawned spawn, out GameObject? made)
    {
        made = null;
        // Non-ground items and unknown item ids count as Done. They are not retried and not
        // counted as failures.
        if (!spawn.IsGroundPickup) return SpawnOutcome.Done;
        GameData.ItemDataBlock? block = GameDataBlockBase<ItemDataBlock>.GetBlock(spawn.ItemId);
        if (block is null) return SpawnOutcome.Done;

        Vector3 at = new(spawn.X, spawn.Y, spawn.Z);
        if (!ForgeCore.Level.CourseNodeAt(at, 1f, out AIGraph.AIG_CourseNode? node, out _) || node is null)
        {
            Skipped.Note("a spawned item has no course node at its recorded place", $"item {spawn.ItemId} at {at}");
            return SpawnOutcome.Failed;
        }
        ItemReplicator? replicator = ForgeCore.Items.Spawn(spawn.ItemId, block.inventorySlot,
            null, ItemMode.Pickup, at, ForgeCore.Vec.Identity, node,
            out ForgeCore.ItemSpawnRefusal refused);
        // An asleep refusal is not tried again.
        if (refused == ForgeCore.ItemSpawnRefusal.Asleep) return SpawnOutcome.Done;
        // Not open yet or busy is tried again later.
        if (refused == ForgeCore.ItemSpawnRefusal.NotOpen || refused == ForgeCore.ItemSpawnRefusal.Busy)
            return SpawnOutcome.Retry;
        Item? bag = replicator?.Item;
        if (bag == null)
        {
            Skipped.Note("a spawned item could not be spawned", $"item {spawn.ItemId}: {refused}");
            return SpawnOutcome.Failed;
        }
        made = bag.gameObject;
        LG_PickupItem_Sync? sync = bag.GetComponentInChildren<LG_PickupItem_Sync>();
        if (sync != null)
        {
            // The new pickup joins the cached list, so later searches find it without a re-read.
            // Keep also marks it matched, so no other key binds to it.
            Pickups().Add(sync);
            if (spawn.Key != 0) Keep(spawn.Key, sync);
        }
        return SpawnOutcome.Done;
    }

    /// <summary>
    /// Remembers which pickup a recorded key stands for.
    /// </summary>
    private void Keep(ulong key, LG_PickupItem_Sync pickup)
    {
        _itemByKey[key] = pickup;
        _matched.Add(pickup.Pointer);
    }

    /// <summary>
    /// Binds a keyed spawn to the nearest free pickup of the same item at its recorded place. When none is
    /// found, the pickup list is read afresh once, then no more.
    /// </summary>
    private bool Bind(ItemSpawned spawn)
    {
        // Key 0 never binds. A key that already has a live pickup counts as bound.
        if (spawn.Key == 0 || Known(spawn.Key) != null) return spawn.Key != 0;
        Vector3 at = new(spawn.X, spawn.Y, spawn.Z);
        for (int attempt = 0; attempt < 2; attempt++)
        {
            LG_PickupItem_Sync? nearest = null;
            float distance = Reach;
            foreach (LG_PickupItem_Sync pickup in Pickups())
            {
                if (pickup == null || pickup.WasCollected || _matched.Contains(pickup.Pointer)) continue;
                float sep = Vector3.Distance(pickup.transform.position, at);
                if (sep > distance) continue;
                Item? bagItem = pickup.item;
                // The pickup must carry the same item id as the recorded spawn. Item below does
                // not check this.
                if (bagItem == null || bagItem.WasCollected || bagItem.pItemData.itemID_gearCRC != spawn.ItemId) continue;
                nearest = pickup;
                distance = sep;
            }
            if (nearest != null) { Keep(spawn.Key, nearest); return true; }
            // _censusReread is per run, not per call. After one spawn has forced a re-read, no
            // later Bind in the run re-reads again until Reset.
            if (_censusReread) return false;
            _censusReread = true;
            _items = null;
        }
        return false;
    }

    /// <summary>
    /// This allows one fresh read of the pickup list per run for Bind. Reset clears it.
    /// </summary>
    private bool _censusReread;

    internal string Inspect(string kind)
    {
        var text = new StringBuilder();
        // With "boxes", only containers already looked up are listed. Otherwise every machine
        // bound so far is listed.
        foreach (Component? item in kind == "boxes"
                     ? (_containers ?? Array.Empty<LG_ResourceContainer_Sync>()).Select(box => (Component)box)
                     : _kept.Values.OfType<Component>())
        {
            if (item == null || item.WasCollected) continue;
            text.Append(item.GetIl2CppType().Name).Append(' ').Append(item.name)
                .Append(" at ").Append(item.transform.position).Append(" active ").Append(item.gameObject.activeInHierarchy);
            foreach (Animator animator in item.GetComponentsInChildren<Animator>(true))
                text.Append(" anim ").Append(animator.name).Append(animator.enabled ? " on " : " off ")
                    .Append(animator.cullingMode).Append(' ')
                    .Append(animator.isActiveAndEnabled ? animator.GetCurrentAnimatorStateInfo(0).shortNameHash : 0);
            text.Append('\n');
        }
        return text.ToString();
    }

    internal string InspectPickups()
        => $"keyed {_itemByKey.Count}, spawned {_spawned.Count(bag => bag != null && !bag.WasCollected)}, listed {_items?.Count ?? 0}";

    /// <summary>
    /// Marks a pickup as taken, so that no recorded key binds to it.
    /// </summary>
    internal void NotRecorded(LG_PickupItem_Sync pickup) => _matched.Add(pickup.Pointer);

    private List<LG_PickupItem_Sync> Pickups() => _items ??= new List<LG_PickupItem_Sync>(LevelFind.All<LG_PickupItem_Sync>());

    /// <summary>
    /// The pickup already bound to the key; otherwise the nearest pickup not yet bound, which is then
    /// bound to the key.
    /// </summary>
    private LG_PickupItem_Sync? Item(ulong key, Vector3 near)
    {
        if (_itemByKey.TryGetValue(key, out LG_PickupItem_Sync bound) && bound != null && !bound.WasCollected) return bound;
        // A key with a recorded home is looked for at that home rather than at the given place.
        if (_home.TryGetValue(key, out Vector3 homeAt)) near = homeAt;
        LG_PickupItem_Sync? nearest = null;
        float distance = Reach;
        // Any free pickup within Reach is taken, whatever its item. The pickup found is then bound
        // to the key for the rest of the run.
        foreach (LG_PickupItem_Sync pickup in Pickups())
        {
            if (pickup == null || pickup.WasCollected || _matched.Contains(pickup.Pointer)) continue;
            float sep = Vector3.Distance(pickup.transform.position, near);
            if (sep <= distance) { nearest = pickup; distance = sep; }
        }
        if (nearest == null) return null;
        _itemByKey[key] = nearest;
        _matched.Add(nearest.Pointer);
        return nearest;
    }

    /// <summary>
    /// Unlike Item, this ignores bindings and binds nothing.
    /// </summary>
    internal LG_PickupItem_Sync? ItemNear(Vector3 at)
    {
        LG_PickupItem_Sync? nearest = null;
        float distance = Reach;
        foreach (LG_PickupItem_Sync pickup in Pickups())
        {
            if (pickup == null || pickup.WasCollected) continue;
            float sep = Vector3.Distance(pickup.transform.position, at);
            if (sep <= distance) { nearest = pickup; distance = sep; }
        }
        return nearest;
    }

    /// <summary>
    /// Sets the music to the recorded state and switches off the game's own music logic, so it does not
    /// change the music back.
    /// </summary>
    private static void SetMusic(MUS_State music)
    {
        _music = music;
        if (!_musicHeld)
        {
            // The hold is taken only when a DramaManager exists. Without one, the state is still
            // changed, but KeepMusic does nothing.
            if (DramaManager.Current != null)
            {
                DramaManager.Current.enabled = false;
                if (MusicManager.Current != null) MusicManager.Current.enabled = false;
                _musicHeld = true;
            }
        }
        MusicMachine? machine = MusicManager.Machine;
        if (machine != null && machine.CurrentState != music) machine.ChangeState(music);
    }

    /// <summary>
    /// While the music is held, puts the recorded state back if it has changed, at most once a second.
    /// </summary>
    internal static void KeepMusic()
    {
        // The fields are static, so one hold covers every instance until Reset releases it.
        if (!_musicHeld || ForgeCore.Frame.UnscaledTime < _musicCheckAt) return;
        _musicCheckAt = ForgeCore.Frame.UnscaledTime + MusicCheckSeconds;
        MusicMachine? machine = MusicManager.Machine;
        if (machine != null && machine.CurrentState != _music) machine.ChangeState(_music);
    }

    private T? Found<T>(ushort kind, ulong key, T[] all, Vector3 near) where T : Component
    {
        // A machine bound to this kind and key is used even when it now lies beyond Reach of near,
        // or when the lists were just forgotten.
        if (Kept(kind, key) is T known) return known;
        T? nearest = Nearest(all, near, out float _);
        if (nearest != null) _kept[new ValueTuple<ushort, ulong>(kind, key)] = nearest;
        return nearest;
    }

    /// <summary>
    /// Only items within Reach count. Because the test is &lt;=, a later item at an equal distance
    /// replaces an earlier one. When nothing is in reach, the result is null and distance stays at
    /// Reach.
    /// </summary>
    private static T? Nearest<T>(T[] all, Vector3 near, out float distance) where T : Component
    {
        T? nearest = null;
        distance = Reach;
        foreach (T item in all)
        {
            if (item == null) continue;
            float sep = Vector3.Distance(item.transform.position, near);
            if (sep <= distance) { nearest = item; distance = sep; }
        }
        return nearest;
    }

    private Component? Kept(ushort kind, ulong key)
        => _kept.TryGetValue(new ValueTuple<ushort, ulong>(kind, key), out Component? item) && item != null && !item.WasCollected ? item : null;
}
