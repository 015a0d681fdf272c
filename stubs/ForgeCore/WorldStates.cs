// Replacement for the plug-in maker's ForgeCore library, written from the plug-in's calls.
// World states: puts a level machine of the game stand-in into a given state through the game's own state-sync
// method (the one the game runs when the state arrives from the network), and reads states back. `instant` is
// passed as the game's recall/drop-in flag (no animation or sound). Each setter answers whether it applied.
using ChainedPuzzles;
using LevelGeneration;
using Player;
using UnityEngine;

namespace ForgeCore
{
    public static class WorldStates
    {
        private static bool Live(UnityEngine.Object? o) => o is not null && o != null;

        // ---- Doors, generators, items, puzzles, scans, containers, reactors, locks ----

        public static bool Door(LG_SecurityDoor door, eDoorStatus status, bool instant)
        {
            if (!Live(door)) return false;
            var state = door.m_lastState;
            state.status = status;
            door.OnSyncDoorStatusChange(state, instant);
            return true;
        }

        public static bool Door(LG_WeakDoor door, eDoorStatus status, bool instant)
        {
            if (!Live(door)) return false;
            var state = door.m_lastState;
            state.status = status;
            door.OnSyncDoorStateChange(state, instant);
            return true;
        }

        public static bool Generator(LG_PowerGenerator_Core generator, ePowerGeneratorStatus status, bool instant)
        {
            if (!Live(generator)) return false;
            var state = generator.m_lastState;
            state.status = status;
            generator.OnSyncStatusChanged(state, instant);
            return true;
        }

        // A placed pickup is shown in the level (moved to moveTo when given); a picked-up one is hidden.
        public static bool Item(LG_PickupItem_Sync pickup, ePickupItemStatus status, bool instant, Vector3? moveTo)
        {
            if (!Live(pickup)) return false;
            var old = pickup.GetCurrentState();
            var state = old;
            state.status = status;
            if (moveTo is { } to)
            {
                state.placement.position = to;
                pickup.transform.position = to;
                if (Live(pickup.item)) pickup.item.transform.position = to;
            }
            pickup.OnStateChange(old, state, instant);
            if (Live(pickup.item) && pickup.item.gameObject != pickup.gameObject)
                pickup.item.gameObject.SetActive(status == ePickupItemStatus.PlacedInLevel);
            return true;
        }

        public static bool Puzzle(ChainedPuzzleInstance puzzle, eChainedPuzzleStatus status, bool instant)
        {
            if (!Live(puzzle)) return false;
            var old = puzzle.m_lastState;
            var state = old;
            state.status = status;
            puzzle.OnStateChange(old, state, instant);
            return true;
        }

        public static bool Scan(CP_Bioscan_Core scan, eBioscanStatus status, float progress01, Il2CppSystem.Collections.Generic.List<PlayerAgent> inScan,
            int count, bool instant)
        {
            if (!Live(scan)) return false;
            scan.OnSyncStateChange(status, Mathf.Clamp01(progress01), inScan ?? new Il2CppSystem.Collections.Generic.List<PlayerAgent>(), count);
            return true;
        }

        public static bool Container(LG_ResourceContainer_Sync container, eResourceContainerStatus status, bool instant)
        {
            if (!Live(container)) return false;
            var old = container.m_lastState;
            var state = old;
            state.status = status;
            container.OnStateChange(old, state, instant);
            return true;
        }

        public static bool Reactor(LG_WardenObjective_Reactor reactor, eReactorStatus status, float progress, bool instant)
        {
            if (!Live(reactor)) return false;
            var old = reactor.m_currentState;
            var state = old;
            state.status = status;
            state.stateProgress = progress;
            reactor.OnStateChange(old, state, instant);
            return true;
        }

        public static bool WeakLock(LG_WeakLock weakLock, eWeakLockStatus status, bool open, bool instant)
        {
            if (!Live(weakLock)) return false;
            weakLock.OnSyncStatusChanged(status, open);
            return true;
        }

        public static bool Cluster(CP_Cluster_Core cluster, eClusterStatus status, float progress01, bool instant)
        {
            if (!Live(cluster)) return false;
            cluster.OnSyncStateChange(status, Mathf.Clamp01(progress01));
            return true;
        }

        // The station moves from its previous status to the next one; nothing happens when they are the same.
        public static bool Disinfection(LG_DisinfectionStation station, eDisinfectionStationStatus previous, eDisinfectionStationStatus next)
        {
            if (!Live(station)) return false;
            if (previous == next && station.m_status == next) return true;
            station.SyncStatusChanged(next);
            return true;
        }

        // ---- Other machines (state given as a byte of the machine's status enum) ----

        public static bool Bulkhead(LG_BulkheadDoorController_Core bulkhead, byte status, bool instant)
        {
            if (!Live(bulkhead)) return false;
            var state = bulkhead.m_lastState;
            state.status = (eBulkheadDCStatus)status;
            bulkhead.OnStateChange(state);
            return true;
        }

        public static bool BulkheadStatus(LG_BulkheadDoorController_Core bulkhead, out byte status)
        {
            status = Live(bulkhead) ? (byte)bulkhead.m_lastState.status : (byte)0;
            return Live(bulkhead);
        }

        // incomplete: the insert sequence is not finished.
        public static bool Hsu(LG_HSUActivator_Core hsu, byte status, bool incomplete, bool instant)
        {
            if (!Live(hsu)) return false;
            var state = hsu.m_lastState;
            state.status = (eHSUActivatorStatus)status;
            state.isSequenceIncomplete = incomplete;
            hsu.OnStateChange(state);
            return true;
        }

        public static bool HsuStatus(LG_HSUActivator_Core hsu, out byte status, out bool incomplete)
        {
            status = 0;
            incomplete = false;
            if (!Live(hsu)) return false;
            status = (byte)hsu.m_lastState.status;
            incomplete = hsu.m_lastState.isSequenceIncomplete;
            return true;
        }

        // horde: the portal's sequence is still running (not complete); invaded: the portal is closed on its far side.
        public static bool Portal(LG_DimensionPortal portal, byte status, bool horde, bool invaded, bool instant)
        {
            if (!Live(portal)) return false;
            var state = portal.m_lastState;
            state.status = (eDimensionPortalStatus)status;
            state.isSequenceIncomplete = horde;
            state.isClosed = invaded;
            portal.OnStateChange(state);
            return true;
        }

        public static bool PortalStatus(LG_DimensionPortal portal, out byte status, out bool horde, out bool invaded)
        {
            status = 0;
            horde = invaded = false;
            if (!Live(portal)) return false;
            status = (byte)portal.m_lastState.status;
            horde = portal.m_lastState.isSequenceIncomplete;
            invaded = portal.m_lastState.isClosed;
            return true;
        }

        public static bool GeneratorCluster(LG_PowerGeneratorCluster cluster, int step, bool instant)
        {
            if (!Live(cluster)) return false;
            cluster.SetFogIndex(step);
            return true;
        }

        public static bool GeneratorClusterStep(LG_PowerGeneratorCluster cluster, out int step)
        {
            step = Live(cluster) ? cluster.CurrentFogIndex : 0;
            return Live(cluster);
        }

        // owner: who holds the turbine (eCarryItemWithGlobalStateOwner as a byte); near: where it stands when static.
        public static bool FogTurbine(HeavyFogRepellerGlobalState turbine, byte status, byte owner, Vector3 near, bool instant)
        {
            if (!Live(turbine)) return false;
            var state = turbine.m_lastState;
            state.status = status;
            state.owner = (eCarryItemWithGlobalStateOwner)owner;
            if (state.owner == eCarryItemWithGlobalStateOwner.Static) state.staticPosition = near;
            turbine.OnStateChange(state);
            return true;
        }

        public static bool FogTurbineState(HeavyFogRepellerGlobalState turbine, ref byte status, ref byte owner, ref Vector3 at)
        {
            if (!Live(turbine)) return false;
            status = turbine.m_lastState.status;
            owner = (byte)turbine.m_lastState.owner;
            at = turbine.m_lastState.staticPosition;
            return true;
        }

        public static bool ScanMove(CP_BasicMovable mover, float progress01, bool moving, bool instant)
        {
            if (!Live(mover)) return false;
            mover.OnStateChange(new pMovableStateSync { lerp = Mathf.Clamp01(progress01), paused = !moving });
            return true;
        }

        public static bool ScanMoveState(CP_BasicMovable mover, out float progress01, out bool moving)
        {
            progress01 = 0f;
            moving = false;
            if (!Live(mover)) return false;
            progress01 = mover.m_lastState.lerp;
            moving = !mover.m_lastState.paused;
            return true;
        }

        // A spitter goes off (exploding) or is glued shut.
        public static bool Spitter(InfectionSpitter spitter, bool glued)
        {
            if (!Live(spitter)) return false;
            if (glued) spitter.SetGlued(true);
            else spitter.SetExploding(true);
            return true;
        }

        // ---- Fog and lights ----

        private static uint? _levelFog;
        private static (float Density, float Boost)? _levelVolume;

        private static EnvironmentStateManager Manager() =>
            EnvironmentStateManager.Current is { } manager && manager != null
                ? manager
                : throw new InvalidOperationException("the level has no environment manager");

        // The fog data block the level shows now.
        public static uint CurrentFog() => Manager().CurrentFog.TryGetValue(eDimensionIndex.Reality, out var fog) ? fog : 0u;

        // Shows the fog data block; false when the level has no environment manager.
        public static bool Fog(uint fogId)
        {
            var manager = EnvironmentStateManager.Current;
            if (manager == null) return false;
            _levelFog ??= CurrentFog();
            manager.SetFog(eDimensionIndex.Reality, fogId);
            return true;
        }

        // Takes the fog away (fog block 0 and no fog in the volume); false when the level has no environment manager.
        public static bool ClearFog()
        {
            if (!Fog(0u)) return false;
            var volume = PreLitVolume.Current;
            if (volume != null)
            {
                _levelVolume ??= (volume.m_fogDensity, volume.m_densityHeightMaxBoost);
                volume.m_fogDensity = 0f;
                volume.m_densityHeightMaxBoost = 0f;
            }
            return true;
        }

        // Gives the level its own fog back.
        public static void LevelFog()
        {
            if (_levelFog is { } fog && EnvironmentStateManager.Current is { } manager && manager != null)
                manager.SetFog(eDimensionIndex.Reality, fog);
            if (_levelVolume is { } kept && PreLitVolume.Current is { } volume && volume != null)
            {
                volume.m_fogDensity = kept.Density;
                volume.m_densityHeightMaxBoost = kept.Boost;
            }
            _levelFog = null;
            _levelVolume = null;
        }

        // Sets every zone's light mode, per dimension, layer and zone.
        public static bool ZoneLights(byte[][][] modes, bool instant)
        {
            var manager = EnvironmentStateManager.Current;
            if (manager == null || modes == null) return false;
            var state = manager.m_stateReplicator.State;
            state.DimensionLightState = new pDimensionLightState[modes.Length];
            for (int d = 0; d < modes.Length; d++)
            {
                var layers = modes[d] ?? [];
                state.DimensionLightState[d].LayerLightState = new pLayerLightState[layers.Length];
                for (int l = 0; l < layers.Length; l++)
                    state.DimensionLightState[d].LayerLightState[l].ZoneLightsState = (byte[])(layers[l] ?? []).Clone();
            }
            manager.OnStateChange(state);
            return true;
        }

        // ---- Terminals ----

        // The line being typed: a header shown while typing, none when not.
        public static void TerminalTyping(LG_ComputerTerminal terminal, string header, bool typing)
        {
            if (!Live(terminal) || terminal.m_command == null) return;
            terminal.m_command.Header = typing ? header ?? "" : "";
        }

        // A line with a prefix and tab-indented text.
        public static void TerminalPrint(LG_ComputerTerminal terminal, string prefix, string text, bool spacing)
        {
            if (Live(terminal)) terminal.m_command?.AddOutputWithPrefixAndTabbedIndentation(prefix, text, spacing);
        }

        public static void TerminalPrint(LG_ComputerTerminal terminal, TerminalLineType? type, string text, float waitS)
        {
            if (Live(terminal)) terminal.m_command?.AddOutput(type ?? TerminalLineType.Normal, text, waitS);
        }

        public static bool TerminalState(LG_ComputerTerminal terminal, TERM_State state, PlayerAgent? user)
        {
            if (!Live(terminal)) return false;
            terminal.ChangeState(state);
            return true;
        }

        // Replaces the whole screen: the lines and the header.
        public static void TerminalScreen(LG_ComputerTerminal terminal, List<string> lines, string header)
        {
            if (!Live(terminal) || terminal.m_command == null) return;
            terminal.m_command.ClearOutput();
            terminal.m_command.Lines.AddRange(lines ?? []);
            terminal.m_command.Header = header ?? "";
        }

        // Copies the screen's lines into the list.
        public static void TerminalLines(LG_ComputerTerminal terminal, List<string> into)
        {
            if (Live(terminal) && terminal.m_command != null) into.AddRange(terminal.m_command.Lines);
        }
    }
}
