// Host example: plays the mod loader and the game around Plugin.Load() (stand-in, not the game).
// This file is the game's part: its managers, game states, a small level built from its seeds, players, enemies,
// doors and terminals as stand-in objects, and the frame loop. Every action calls the stand-in's own method, so
// the plug-in's Harmony patches and ForgeCore's hooks see it as they would in the game.
using Agents;
using Enemies;
using ForgeCore;
using GameData;
using GTFO.API;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace Host;

internal static class Game
{
    const float Dt = 1f / 60f;

    internal static bool LevelOn { get; private set; }
    internal static readonly List<LG_SecurityDoor> Doors = new();
    internal static readonly List<LG_ComputerTerminal> Terminals = new();
    internal static readonly Dictionary<int, EnemyAgent> EnemiesById = new();

    static GameObject? _level;
    static Vector3 _start;
    static (LevelId Level, LevelSeeds Seeds)? _drop;
    static bool _soloLevel;
    static int _leftHub;
    static readonly System.Diagnostics.Stopwatch Real = System.Diagnostics.Stopwatch.StartNew();
    static double _due;
    static readonly Dictionary<int, (Vector3 From, Vector3 To, float Start, float End)> Walks = new();

    // The game's managers, menus and camera, as they stand once the game has started.
    internal static void Setup()
    {
        var managers = new GameObject("GameManagers");
        GameStateManager.Current = managers.AddComponent<GameStateManager>();
        WardenObjectiveManager.Current = managers.AddComponent<WardenObjectiveManager>();
        MusicManager.Current = managers.AddComponent<MusicManager>();
        MusicManager.Machine = new MusicMachine();
        DramaManager.Current = managers.AddComponent<DramaManager>();
        EnvironmentStateManager.Current = managers.AddComponent<EnvironmentStateManager>();
        PreLitVolume.Current = managers.AddComponent<PreLitVolume>();
        CoroutineManager.Current = managers.AddComponent<CoroutineManager>();
        PlayerVoiceManager.Current = managers.AddComponent<PlayerVoiceManager>();

        var hud = new GameObject("PlayerGuiLayer");
        var playerLayer = hud.AddComponent<PlayerGuiLayer>();
        // The objective timer is hidden until an objective runs one.
        var timer = new GameObject("ObjectiveTimer");
        timer.transform.SetParent(hud.transform, false);
        timer.SetActive(false);
        playerLayer.m_objectiveTimer = timer.AddComponent<PUI_ObjectiveTimer>();
        playerLayer.m_wardenIntel = hud.AddComponent<PUI_WardenIntel>();
        playerLayer.m_gameEventLog = hud.AddComponent<PUI_GameEventLog>();
        GuiManager.PlayerLayer = playerLayer;
        var menu = new GameObject("MainMenuGuiLayer").AddComponent<MainMenuGuiLayer>();
        menu.AddPage<CellMenu.CM_PageBase>(eCM_MenuPage.RundownPage);
        menu.AddPage<CellMenu.CM_PageSettings>(eCM_MenuPage.SettingsPage);
        menu.ChangePage(eCM_MenuPage.RundownPage);
        GuiManager.MainMenuLayer = menu;
        playerLayer.SetVisible(false);

        var camera = new GameObject("MainCamera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();

        // The game's data: the player's block (full health).
        PlayerDataBlock.AddBlock(new PlayerDataBlock { persistentID = 1, name = "Player" });
        // ... the items of the lobby gear (item id = slot number, see Join) ...
        foreach (var slot in new[] { InventorySlot.GearStandard, InventorySlot.GearSpecial, InventorySlot.GearClass, InventorySlot.GearMelee })
            ItemDataBlock.AddBlock(new ItemDataBlock { persistentID = (uint)slot, name = slot.ToString(), publicName = slot.ToString(), inventorySlot = slot });
        // ... the main weapon's archetype, sounds and category (gear id 1) ...
        ArchetypeDataBlock.AddBlock(new ArchetypeDataBlock { persistentID = 1, name = "Carbine", PublicName = new Localization.LocalizedText(0, "Carbine"),
            FireMode = eWeaponFireMode.Auto, DefaultClipSize = 30, Damage = 30f, DamageFalloff = new Vector2(20f, 40f) });
        WeaponAudioDataBlock.AddBlock(new WeaponAudioDataBlock { persistentID = 1, name = "Carbine", eventOnSyncedAutoFirePerShot3D = { "CARBINE_FIRE_AUTO" } });
        GearCategoryDataBlock.AddBlock(new GearCategoryDataBlock { persistentID = 1, name = "Rifle", PublicName = new Localization.LocalizedText(0, "Rifle") });
        // ... and the rundown the levels are in, with its title.
        RundownDataBlock.AddBlock(new RundownDataBlock { persistentID = 31, name = "Rundown_31",
            StorytellingData = { _Title_k__BackingField = new Localization.LocalizedText(0, "RUNDOWN #7 TITLE: RISE") } });

        // A replay asks for its level through a solo drop; it is built at the next frame.
        SoloDrop.Requested += (level, seeds) => _drop = (level, seeds);
        EventAPI.RaiseManagersSetup();
    }

    internal static void State(eGameStateName state) => GameStateManager.ChangeState(state);

    // ---- frames ----

    // Frames are played at the game's pace, 60 a second of real time: the plug-in times its recording by the clock.
    internal static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            if (_drop is { } drop)
            {
                _drop = null;
                Console.WriteLine($"  (solo drop asked for {drop.Level}, seeds {drop.Seeds.BuildSeed}/{drop.Seeds.HostIdSeed}/{drop.Seeds.SessionSeed})");
                Build(drop.Level, drop.Seeds, solo: true);
            }
            Step();
            _due = Math.Max(_due + 1000.0 * Dt, Real.Elapsed.TotalMilliseconds - 50.0);
            double ahead = _due - Real.Elapsed.TotalMilliseconds;
            if (ahead >= 1.0) Thread.Sleep((int)ahead);
        }
    }

    // One frame: time moves on, the game updates, the mods' update and late-update callbacks run.
    static void Step()
    {
        Time.Advance(Dt);
        foreach (var (slot, walk) in Walks.ToArray())
        {
            var agent = Agent(slot);
            if (agent == null) { Walks.Remove(slot); continue; }
            float t = walk.End <= walk.Start ? 1f : Mathf.Clamp01((Time.time - walk.Start) / (walk.End - walk.Start));
            Place(agent, Vector3.Lerp(walk.From, walk.To, t), walk.To - walk.From);
            if (t >= 1f) Walks.Remove(slot);
        }
        foreach (var enemy in EnemyAllocator.Spawned.ToArray())
        {
            if (enemy == null || enemy.Disabled) continue;
            if (enemy.Alive) enemy.UpdateSfxLOD();
            // A dead enemy's body decays and is then removed.
            else if (enemy.Locomotion.Dead is ES_Dead dead && dead.m_currentDecayCoroutine == null)
                dead.m_currentDecayCoroutine = enemy.StartCoroutine(Decay(enemy));
        }
        // The game's move axes follow the held W A S D keys.
        InputLease.SetAxis(InputAction.MoveVertical, (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f));
        InputLease.SetAxis(InputAction.MoveHorizontal, (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f));
        ForgeCore.Frame.RunUpdate();
        Coroutine.StepAll();
        var local = ForgeCore.Players.Local;
        if (local != null)
        {
            local.FPItemHolder?.LateUpdate();
            // The game's camera sits in the local player's eyes; a camera lease moves it afterwards.
            Camera.main?.transform.SetPositionAndRotation(local.FPSCamera.transform.position, Quaternion.LookRotation(local.TargetLookDir));
        }
        ForgeCore.Frame.RunLateUpdate();
        Input.NextFrame();
        // Leaving the session hub (a menu's "leave", or the replay's exit) takes the player out of the level and lobby.
        if (SNet.SessionHub.Left != _leftHub)
        {
            _leftHub = SNet.SessionHub.Left;
            if (LevelOn) End(null);
            else if (GameStateManager.CurrentStateName == eGameStateName.Lobby) State(eGameStateName.NoLobby);
        }
    }

    static System.Collections.IEnumerator Decay(EnemyAgent enemy)
    {
        yield return new WaitForSeconds(3f);
        enemy.Sync.Replicator.Despawn();
    }

    // ---- the level ----

    // Builds the level from its seeds (the same seeds give the same level), rides the elevator and enters it.
    internal static void Build(LevelId level, LevelSeeds seeds, bool solo)
    {
        if (LevelOn) End(null);
        _soloLevel = solo;
        if (!solo)
        {
            SNet.IsInLobby = true;
            if (SNet.LocalPlayer != null) SNet.LocalPlayer.IsInSessionHub = true;
            State(eGameStateName.Lobby);
        }
        // The menu gives way to the level's HUD.
        GuiManager.MainMenuLayer?.ChangePage(eCM_MenuPage.None);
        GuiManager.MainMenuLayer?.SetVisible(false);
        GuiManager.PlayerLayer?.SetVisible(true);
        ForgeUI.UIKit.CloseScreen();
        State(eGameStateName.Generating);
        LevelAPI.RaiseBuildStart();
        BuildFloor(level, seeds);
        ForgeCore.Level.SetCurrent(level, seeds);
        LevelAPI.RaiseBuildDone();
        // In a solo drop only the local player goes in.
        for (int slot = 0; slot < 4; slot++)
            if (SNet.Slots.GetPlayerInSlot(slot) is { } player && (!solo || player.IsLocal)) Spawn(player);
        State(eGameStateName.ReadyToStopElevatorRide);
        Frames(30);
        State(eGameStateName.StopElevatorRide);
        Frames(30);
        State(eGameStateName.ReadyToStartLevel);
        LevelOn = true;
        State(eGameStateName.InLevel);
        LevelAPI.RaiseEnterLevel();
        Console.WriteLine($"  level {level} built (seeds {seeds.BuildSeed}/{seeds.HostIdSeed}/{seeds.SessionSeed}): {Doors.Count} doors, "
            + $"{Terminals.Count} terminals, {PlayerManager.PlayerAgentsInLevel.Count} players in; entered");
    }

    static void BuildFloor(LevelId level, LevelSeeds seeds)
    {
        var random = new System.Random(unchecked(seeds.BuildSeed * 7919 + (int)level.RundownId * 131 + level.Tier * 17 + level.Index));
        _level = new GameObject("Level");
        var builder = _level.AddComponent<LG_LevelBuilder>();
        LG_LevelBuilder.Current = builder;
        var floorObject = new GameObject("Floor");
        floorObject.transform.SetParent(_level.transform, false);
        builder.m_currentFloor = floorObject.AddComponent<LG_Floor>();
        var dimension = Dimension.Add(eDimensionIndex.Reality);
        int zones = 2 + random.Next(2);
        for (int z = 0; z < zones; z++)
        {
            var at = new Vector3(z * 40f, random.Next(0, 3) * 2f, random.Next(-10, 11));
            var zoneObject = new GameObject("Zone_" + (z + 1));
            zoneObject.transform.SetParent(floorObject.transform, false);
            zoneObject.transform.position = at;
            var zone = zoneObject.AddComponent<LG_Zone>();
            zone.Alias = level.Tier * 100 + z + 1;
            zone.DimensionIndex = eDimensionIndex.Reality;
            zone.Layer = new LG_Layer { m_type = LG_LayerType.MainLayer };
            var areaObject = new GameObject("Area_A");
            areaObject.transform.SetParent(zoneObject.transform, false);
            var area = areaObject.AddComponent<LG_Area>();
            area.m_zone = zone;
            dimension.AddCourseNode(at, 24f, area);
            var terminalObject = new GameObject("Terminal");
            terminalObject.transform.SetParent(zoneObject.transform, false);
            terminalObject.transform.localPosition = new Vector3(random.Next(-8, 9), 0f, random.Next(-8, 9));
            var terminal = terminalObject.AddComponent<LG_ComputerTerminal>();
            LG_ComputerTerminalManager.Register(terminal);
            terminal.ChangeState(TERM_State.Awake);
            Terminals.Add(terminal);
            if (z == 0) _start = at;
            else
            {
                var doorObject = new GameObject("SecurityDoor");
                doorObject.transform.SetParent(zoneObject.transform, false);
                doorObject.transform.localPosition = new Vector3(-20f, 0f, 0f);
                var door = doorObject.AddComponent<LG_SecurityDoor>();
                door.m_lastState = new pDoorState { status = eDoorStatus.Closed };
                door.LastStatus = eDoorStatus.Closed;
                Doors.Add(door);
            }
        }
    }

    // Ends the level: the outcome's game state (none for leaving), then the level is cleaned up and torn down.
    internal static void End(eGameStateName? outcome)
    {
        if (!LevelOn) return;
        if (outcome is { } state)
        {
            State(state);
            Frames(1);
        }
        LevelOn = false;
        LevelAPI.RaiseLevelCleanup();
        foreach (var agent in PlayerManager.PlayerAgentsInLevel.ToList())
        {
            agent.Sync.OnDespawn();
            UnityEngine.Object.Destroy(agent.gameObject);
        }
        foreach (var enemy in EnemyAllocator.Spawned.ToArray()) enemy.Sync.Replicator.Despawn();
        EnemiesById.Clear();
        Walks.Clear();
        Doors.Clear();
        Terminals.Clear();
        LG_ComputerTerminalManager.Terminals.Clear();
        Dimension.All.Clear();
        if (_level != null) UnityEngine.Object.Destroy(_level);
        _level = null;
        LG_LevelBuilder.Current = null!;
        ForgeCore.Level.ClearCurrent();
        // Back to the lobby after a level played with others, to the main menu after a solo drop or leaving.
        bool lobby = outcome != null && !_soloLevel && SNet.IsInLobby;
        State(lobby ? eGameStateName.Lobby : eGameStateName.NoLobby);
        if (!lobby)
        {
            SNet.IsInLobby = false;
            if (SNet.LocalPlayer != null) SNet.LocalPlayer.IsInSessionHub = false;
        }
        GuiManager.PlayerLayer?.SetVisible(false);
        GuiManager.MainMenuLayer?.SetVisible(true);
        GuiManager.MainMenuLayer?.ChangePage(eCM_MenuPage.RundownPage);
    }

    // ---- players ----

    internal static SNet_Player Join(int slot, string name, bool local)
    {
        var player = new SNet_Player(name, 76561190000000000UL + (ulong)slot, local);
        SNet.Join(player, slot);
        var backpack = PlayerBackpackManager.Register(player);
        // The gear chosen in the lobby: a main and a special weapon, a tool and a melee weapon (item = category); the
        // main weapon is built from archetype 1 with sounds 1.
        foreach (var gear in new[] { InventorySlot.GearStandard, InventorySlot.GearSpecial, InventorySlot.GearClass, InventorySlot.GearMelee })
            backpack.SetItem(gear, (uint)gear, global::Gear.GearIDRange.Make(gear + "_" + name,
                (global::Gear.eGearComponent.BaseItem, (uint)gear), (global::Gear.eGearComponent.Category, (uint)gear),
                (global::Gear.eGearComponent.Archetype, gear == InventorySlot.GearStandard ? 1u : 0u),
                (global::Gear.eGearComponent.AudioSetting, gear == InventorySlot.GearStandard ? 1u : 0u)));
        if (LevelOn) Spawn(player);
        return player;
    }

    static void Spawn(SNet_Player player)
    {
        int slot = player.PlayerSlotIndex();
        var agent = PlayerAgent.Create(slot, player, player.IsLocal);
        agent.name = "PlayerAgent_" + player.NickName;
        agent.Damage.HealthMax = agent.Damage.Health = PlayerDataBlock.GetBlock(1)?.health ?? agent.Damage.HealthMax;
        Place(agent, _start + new Vector3(slot * 1.5f, 0f, 0f), Vector3.forward);
        // The player takes up its main weapon, built from its lobby gear.
        if (PlayerBackpackManager.TryGetBackpack(player, out var backpack) && backpack.TryGetBackpackItem(InventorySlot.GearStandard, out var main))
        {
            main.Instance = global::Gear.GearManager.Assemble(main.GearIDRange, player.IsLocal ? ItemMode.FirstPerson : ItemMode.ThirdPerson);
            main.Instance.transform.SetParent(agent.transform, false);
            agent.Sync.WantsToWieldSlot(InventorySlot.GearStandard, false);
        }
        agent.Sync.OnSpawn();
    }

    internal static PlayerAgent? Agent(int slot)
    {
        foreach (var agent in PlayerManager.PlayerAgentsInLevel)
            if (agent != null && agent.PlayerSlotIndex == slot) return agent;
        return null;
    }

    // Moves a player at once, or walks it there over the coming frames.
    internal static void Move(PlayerAgent agent, Vector3 to, float seconds)
    {
        if (seconds <= 0f) Place(agent, to, to - agent.Position);
        else Walks[agent.PlayerSlotIndex] = (agent.Position, to, Time.time, Time.time + seconds);
    }

    static void Place(Agent agent, Vector3 at, Vector3 facing)
    {
        agent.Position = at;
        facing.y = 0f;
        if (facing.sqrMagnitude > 1e-6f)
        {
            agent.transform.rotation = Quaternion.LookRotation(facing.normalized);
            if (agent is PlayerAgent player) player.TargetLookDir = facing.normalized;
        }
        if (Dimension.TryGetCourseNodeFromPos(at, out var node)) agent.CourseNode = node!;
    }

    // ---- enemies ----

    internal static EnemyAgent SpawnEnemy(int id, uint dataId, Vector3 at, bool sleeping)
    {
        // An enemy kind the game data does not have yet gets a plain block (100 health).
        if (EnemyDataBlock.GetBlock(dataId) == null)
        {
            EnemyDataBlock.AddBlock(new EnemyDataBlock { persistentID = dataId, name = "Enemy_" + dataId, BalancingDataId = dataId, DetectionDataId = dataId });
            EnemyBalancingDataBlock.AddBlock(new EnemyBalancingDataBlock { persistentID = dataId, name = "Enemy_" + dataId });
            EnemyDetectionDataBlock.AddBlock(new EnemyDetectionDataBlock { persistentID = dataId, name = "Enemy_" + dataId,
                movementDetectionDistance = 10f, weaponDetectionDistanceMax = 30f });
        }
        Dimension.TryGetCourseNodeFromPos(at, out var node);
        var enemy = EnemyAllocator.Current.SpawnEnemy(dataId, node!, sleeping ? AgentMode.Hibernate : AgentMode.Agressive, at,
            Quaternion.identity, null!, 0);
        EnemiesById[id] = enemy;
        return enemy;
    }

    // The player looks at the enemy and fires its wielded gun once, its bullet doing the damage given; the gun's ray
    // strikes what is in its way. Returns whether it hit.
    internal static bool Shoot(PlayerAgent shooter, EnemyAgent enemy, float damage)
    {
        var gun = shooter.Inventory.WieldedItem?.TryCast<global::Gear.BulletWeapon>() ?? throw new ArgumentException("slot " + shooter.PlayerSlotIndex + " holds no gun");
        shooter.TargetLookDir = (enemy.Position - shooter.FPSCamera.transform.position).normalized;
        gun.Damage = damage;
        gun.Fire(false);
        return gun.LastHits > 0;
    }

    // A melee swing strikes the enemy's first limb.
    internal static void Melee(PlayerAgent? hitter, EnemyAgent enemy, float damage)
    {
        var from = hitter != null ? hitter.Position : enemy.Position - enemy.transform.forward;
        var direction = (enemy.Position - from).normalized;
        enemy.Damage.DamageLimbs[0].MeleeDamage(damage, hitter!, enemy.Position, direction, 1, 1f, 1f, 1f, 1f, false, 0);
    }
}
