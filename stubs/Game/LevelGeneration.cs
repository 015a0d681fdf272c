// Stand-in for the game's LevelGeneration namespace (host program, not rebuilt here): level objects (doors, locks,
// terminals, generators, HSU, reactor, portal, disinfection, pickups and containers) as plain components that keep
// the state set on them. The host builds them with GameObject.AddComponent; Object.FindObjectsOfType finds them.
// The methods the plug-in's Harmony patches (and ForgeCore's brackets) target only change that state.
using System.Runtime.CompilerServices;
using AIGraph;
using Player;
using SNetwork;
using UnityEngine;

namespace LevelGeneration
{
    // ---- Level layout ----

    public enum LG_LayerType : byte { MainLayer = 0, SecondaryLayer = 1, ThirdLayer = 2 }

    public class LG_Layer : Il2CppSystem.Object
    {
        public LG_LayerType m_type;
    }

    public class LG_Zone : MonoBehaviour
    {
        public int Alias;
        public LG_Layer Layer = new();
        public eDimensionIndex DimensionIndex;
    }

    public class LG_Area : MonoBehaviour
    {
        public LG_Zone m_zone;
        public AIG_CourseNode m_courseNode;
    }

    public class LG_Floor : MonoBehaviour { }

    public class LG_LevelBuilder : MonoBehaviour
    {
        public static LG_LevelBuilder Current { get; set; }
        public LG_Floor m_currentFloor;
    }

    // One dimension of the built level with its course nodes; the host adds both.
    public class Dimension : Il2CppSystem.Object
    {
        public static readonly List<Dimension> All = new();
        public static readonly List<IWarpableObject> Warpables = new();

        public eDimensionIndex DimensionIndex;
        public readonly List<AIG_CourseNode> CourseNodes = new();

        public static Dimension Add(eDimensionIndex index)
        {
            var dimension = new Dimension { DimensionIndex = index };
            All.Add(dimension);
            return dimension;
        }

        public AIG_CourseNode AddCourseNode(Vector3 position, float radius, LG_Area? area = null)
        {
            var node = new AIG_CourseNode { Position = position, Radius = radius, m_dimension = this, m_area = area, m_zone = area?.m_zone };
            if (area != null && area.m_courseNode == null) area.m_courseNode = node;
            CourseNodes.Add(node);
            return node;
        }

        public static bool GetDimension(eDimensionIndex dimensionIndex, out Dimension dimension)
        {
            dimension = All.Find(d => d.DimensionIndex == dimensionIndex)!;
            return dimension != null;
        }

        // The nearest node whose reach, widened by extra, covers pos.
        public AIG_CourseNode? NearestNode(Vector3 pos, float extra)
        {
            AIG_CourseNode? best = null;
            float bestDistance = float.MaxValue;
            foreach (var node in CourseNodes)
            {
                float d = Vector3.Distance(node.Position, pos);
                if (d <= node.Radius + extra && d < bestDistance) { best = node; bestDistance = d; }
            }
            return best;
        }

        // The node covering pos, looked for in every dimension (the nearest wins).
        public static bool TryGetCourseNodeFromPos(Vector3 pos, out AIG_CourseNode? courseNode)
        {
            courseNode = null;
            float bestDistance = float.MaxValue;
            foreach (var dimension in All)
            {
                var node = dimension.NearestNode(pos, 0f);
                if (node == null) continue;
                float d = Vector3.Distance(node.Position, pos);
                if (d < bestDistance) { courseNode = node; bestDistance = d; }
            }
            return courseNode != null;
        }

        public static void RemoveWarpable(IWarpableObject warpable) => Warpables.Remove(warpable);
    }

    // ---- Doors and locks ----

    // Numbers fixed by src (see /work/coord/enum-values.md): ChainedPuzzleActivated 4, Open 10, Destroyed 11, Opening 16.
    public enum eDoorStatus : byte
    {
        None = 0, Closed = 1, Closed_LockedWithKeyItem = 2, Closed_LockedWithPowerGenerator = 3, ChainedPuzzleActivated = 4,
        Closed_LockedWithChainedPuzzle = 5, Closed_LockedWithChainedPuzzle_Alarm = 6, Closed_LockedWithBulkheadDC = 7,
        Closed_LockedWithNoKey = 8, Unlocked = 9, Open = 10, Destroyed = 11, GluedMax = 12, Closing = 13, Unlocking = 14,
        ChainedPuzzleSolved = 15, Opening = 16,
    }

    public struct pDoorState
    {
        public eDoorStatus status;
        public SNetStructs.pPlayer instigator;
        public float damageTaken;
        public float glueRel;
    }

    public class LG_SecurityDoor : MonoBehaviour
    {
        public eDoorStatus LastStatus;
        public pDoorState m_lastState;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSyncDoorStatusChange(pDoorState state, bool isRecall)
        {
            m_lastState = state;
            LastStatus = state.status;
        }
    }

    public class LG_WeakDoor : MonoBehaviour
    {
        public eDoorStatus LastStatus;
        public pDoorState m_lastState;
        public float m_healthMax = 10f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSyncDoorStateChange(pDoorState state, bool isRecall)
        {
            m_lastState = state;
            LastStatus = state.status;
        }
    }

    public enum eWeakLockStatus : byte { LockedMelee = 0, LockedHackable = 1, Unlocked = 2 }

    public class LG_WeakLock : MonoBehaviour
    {
        public eWeakLockStatus Status;
        public bool IsOpen;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSyncStatusChanged(eWeakLockStatus status, bool open)
        {
            Status = status;
            IsOpen = open;
        }
    }

    public enum eBulkheadDCStatus : byte { Inactive = 0, Active = 1, Unlocked = 2 }

    public struct pBulkheadDCState
    {
        public eBulkheadDCStatus status;
        public SNetStructs.pPlayer playerThatChangedTheState;
    }

    public class LG_BulkheadDoorController_Core : MonoBehaviour
    {
        public pBulkheadDCState m_lastState;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnStateChange(pBulkheadDCState newState) => m_lastState = newState;
    }

    // ---- Pickups and containers ----

    public enum ePickupItemStatus : byte { PlacedInLevel = 0, PickedUp = 1 }

    public struct pPickupItemCustom
    {
        public float ammo;
    }

    public struct pPickupPlacement
    {
        public Vector3 position;
        public bool droppedOnFloor;
        public bool linkedToMachine;
    }

    public struct pPickupItemState
    {
        public ePickupItemStatus status;
        public SNetStructs.pPlayer pPlayer;
        public pPickupItemCustom custom;
        public pPickupPlacement placement;
    }

    public class LG_PickupItem_Sync : MonoBehaviour
    {
        public Item item;
        public pPickupItemState m_state;

        public pPickupItemState GetCurrentState() => m_state;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnStateChange(pPickupItemState oldState, pPickupItemState newState, bool isRecall) => m_state = newState;
    }

    // A carry item's pickup fixture, on the pickup's object or above it.
    public class CarryItemPickup_Core : MonoBehaviour { }

    // Number fixed by src (see /work/coord/enum-values.md): Open 3.
    public enum eResourceContainerStatus : byte { Closed = 0, LockedMelee = 1, LockedHackable = 2, Open = 3 }

    public struct pResourceContainerItemState
    {
        public eResourceContainerStatus status;
    }

    public class LG_ResourceContainer_Sync : MonoBehaviour
    {
        public pResourceContainerItemState m_lastState;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnStateChange(pResourceContainerItemState oldState, pResourceContainerItemState newState, bool isRecall) => m_lastState = newState;
    }

    // ---- Machines ----

    public enum ePowerGeneratorStatus : byte { UnPowered = 0, Powered = 1 }

    public struct pPowerGeneratorState
    {
        public ePowerGeneratorStatus status;
        public SNetStructs.pPlayer playerThatChangedTheState;
    }

    public class LG_PowerGenerator_Core : MonoBehaviour
    {
        public pPowerGeneratorState m_lastState;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSyncStatusChanged(pPowerGeneratorState state, bool isDropinState) => m_lastState = state;
    }

    public class LG_PowerGeneratorCluster : MonoBehaviour
    {
        public int CurrentFogIndex;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetFogIndex(int index) => CurrentFogIndex = index;
    }

    public enum eHSUActivatorStatus : byte { WaitingForInsert = 0, Inserting = 1, Inserted = 2, Extracting = 3, Extracted = 4 }

    public struct pHSUActivatorState
    {
        public eHSUActivatorStatus status;
        public bool isSequenceIncomplete;
    }

    public class LG_HSUActivator_Core : MonoBehaviour
    {
        public pHSUActivatorState m_lastState;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnStateChange(pHSUActivatorState newState) => m_lastState = newState;
    }

    public enum eDimensionPortalStatus : byte { Idle = 0, InsertingKey = 1, Charging = 2, Open = 3, Closed = 4 }

    public struct pDimensionPortalState
    {
        public eDimensionPortalStatus status;
        public bool isClosed;
        public bool isSequenceIncomplete;
    }

    public class LG_DimensionPortal : MonoBehaviour
    {
        public pDimensionPortalState m_lastState;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnStateChange(pDimensionPortalState newState) => m_lastState = newState;
    }

    public enum eReactorStatus : byte
    {
        Inactive_Idle = 0, Active_Idle = 1, Startup_intro = 2, Startup_intense = 3, Startup_waitForVerify = 4,
        Startup_complete = 5, Shutdown_intro = 6, Shutdown_waitForVerify = 7, Shutdown_puzzleChaos = 8, Shutdown_complete = 9,
    }

    public struct pReactorState
    {
        public eReactorStatus status;
        public float stateProgress;
        public int stateCount;
        public bool verifyFailed;
    }

    public class LG_WardenObjective_Reactor : MonoBehaviour
    {
        public string CurrentStateOverrideCode = "";
        public pReactorState m_currentState;
        public bool MessageVisible;
        public string Message = "";
        public string TimerPrefix = "";
        public string TimerSuffix = "";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnStateChange(pReactorState oldState, pReactorState newState, bool isDropinState) => m_currentState = newState;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetGUIMessage(bool visible, string message, string timerPrefix, string timerSuffix)
        {
            MessageVisible = visible;
            Message = message;
            TimerPrefix = timerPrefix;
            TimerSuffix = timerSuffix;
        }
    }

    public enum eDisinfectionStationStatus : byte { Idle = 0, Interacting = 1, Disinfecting = 2, Done = 3 }

    public class LG_DisinfectionStation : MonoBehaviour
    {
        public eDisinfectionStationStatus m_status;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SyncStatusChanged(eDisinfectionStationStatus newStatus) => m_status = newStatus;
    }

    // ---- Terminals ----

    public enum TERM_State : byte { Sleeping = 0, Awake = 1, Interacting = 2, Busy = 3, Disabled = 4 }

    public enum TERM_Command : byte
    {
        None = 0, Help = 1, Commands = 2, Cls = 3, Exit = 4, ListItems = 5, Query = 6, Ping = 7, ReadLog = 8, ShowLogs = 9,
        Info = 10, ActivateBeacon = 11, ReactorStartup = 12, ReactorShutdown = 13, ReactorVerify = 14, UniqueCommand = 15,
    }

    // Line types below 253; the recorder uses 253, 254 and 255 for its own forms.
    public enum TerminalLineType : byte { Normal = 0, ProgressWait = 1, SpinningWaitDone = 2, SpinningWaitNoDone = 3, Fail = 4, Warning = 5 }

    public enum TerminalSoundType : byte { None = 0, LineTypeDefault = 1, Typing = 2, Done = 3, Error = 4 }

    public class LG_ComputerTerminal : MonoBehaviour
    {
        public uint SyncID;
        public LG_ComputerTerminalCommandInterpreter m_command;
        public TERM_State CurrentStateName;
        public SNetStructs.pPlayer m_interactingPlayer;
        public string LastInput = "";

        public LG_ComputerTerminal() => m_command = new LG_ComputerTerminalCommandInterpreter(this);

        public void ChangeState(TERM_State state) => CurrentStateName = state;
    }

    // Holds what the terminal's screen shows: each AddOutput adds lines; the overloads hand on to each other.
    public class LG_ComputerTerminalCommandInterpreter : Il2CppSystem.Object
    {
        public LG_ComputerTerminal m_terminal;
        public readonly List<string> Lines = new();
        public string Header = "";
        public TERM_Command LastCommand;
        public string LastCommandLine = "";

        public LG_ComputerTerminalCommandInterpreter() { }
        public LG_ComputerTerminalCommandInterpreter(LG_ComputerTerminal terminal) => m_terminal = terminal;

        public void ClearOutput() => Lines.Clear();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveCommand(TERM_Command cmd, string inputLine, string param1, string param2)
        {
            LastCommand = cmd;
            LastCommandLine = inputLine;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddOutput(TerminalLineType type, string line, float time = 0f, TerminalSoundType soundType = TerminalSoundType.LineTypeDefault,
            TerminalSoundType soundTypeEnd = TerminalSoundType.None)
        {
            Lines.Add(line ?? "");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddOutput(string originalLine, bool spacing = true)
        {
            AddOutput(TerminalLineType.Normal, originalLine);
            if (spacing) AddOutput(TerminalLineType.Normal, "");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddOutput(Il2CppSystem.Collections.Generic.List<string> lines)
        {
            if (lines == null) return;
            foreach (var line in lines) AddOutput(line, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddOutput(uint originalLine, bool spacing = true) => AddOutput(Localization.Text.Get(originalLine), spacing);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddOutputWithPrefixAndTabbedIndentation(string prefix, string textToIndent, bool spacing = false)
            => AddOutput(prefix + "\t" + textToIndent, spacing);
    }

    public struct pTerminalInputString
    {
        public string data;
    }

    // Terminals by sync id; the host registers each terminal it builds.
    public class LG_ComputerTerminalManager : MonoBehaviour
    {
        public struct pTerminalState
        {
            public uint ID;
            public SNetStructs.pPlayer interactingPlayer;
            public int state;
        }

        public struct pTerminalString
        {
            public uint ID;
            public pTerminalInputString inputString;
        }

        public static readonly Dictionary<uint, LG_ComputerTerminal> Terminals = new();

        public static void Register(LG_ComputerTerminal terminal)
        {
            if (terminal.SyncID == 0) terminal.SyncID = (uint)Terminals.Count + 1;
            Terminals[terminal.SyncID] = terminal;
        }

        public static LG_ComputerTerminal? GetTerminal(uint id) => Terminals.TryGetValue(id, out var terminal) ? terminal : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoChangeTerminalState(pTerminalState data)
        {
            var terminal = GetTerminal(data.ID);
            if (terminal == null) return;
            terminal.ChangeState((TERM_State)data.state);
            terminal.m_interactingPlayer = data.interactingPlayer;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoSendTerminalString(pTerminalString data)
        {
            var terminal = GetTerminal(data.ID);
            if (terminal != null) terminal.LastInput = data.inputString.data ?? "";
        }
    }
}
