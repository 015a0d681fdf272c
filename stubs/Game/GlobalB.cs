// Stand-in for the game's global-namespace types (host program, not rebuilt here), the part H-gameB keeps: game
// states, warden objectives and world events, the HUD pieces, noise, music and drama, environment and fog,
// waves, spitters, fog turbines and a few level leftovers. Plain objects that keep the state set on them; the
// host sets the static "Current" instances and lists. Methods the plug-in's Harmony patches (and ForgeCore's
// brackets) target only change that state.
using System.Runtime.CompilerServices;
using Agents;
using GameData;
using Gear;
using LevelGeneration;
using Localization;
using Player;
using SNetwork;
using UnityEngine;

// ---- Game state ----

public enum eGameStateName
{
    Startup = 0, NoLobby = 1, Lobby = 2, Generating = 3, ReadyToStopElevatorRide = 4, StopElevatorRide = 5,
    ReadyToStartLevel = 6, InLevel = 7, ExpeditionFail = 8, ExpeditionSuccess = 9, ExpeditionAbort = 10, AfterLevel = 11,
}

public class GameStateManager : MonoBehaviour
{
    public static GameStateManager Current { get; set; }
    public static eGameStateName CurrentStateName { get; private set; } = eGameStateName.NoLobby;

    // Moves the game to the next state and tells GTFO-API's listeners (from, to) when it changed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ChangeState(eGameStateName nextState)
    {
        var from = CurrentStateName;
        CurrentStateName = nextState;
        if (from != nextState) GTFO.API.EventAPI.RaiseGameStateChanged(from, nextState);
    }
}

public enum eDimensionIndex
{
    Reality = 0, Dimension_1 = 1, Dimension_2 = 2, Dimension_3 = 3, Dimension_4 = 4, Dimension_5 = 5, Dimension_6 = 6,
    Dimension_7 = 7, Dimension_8 = 8, Dimension_9 = 9, Dimension_10 = 10, Dimension_11 = 11, Dimension_12 = 12,
    Dimension_13 = 13, Dimension_14 = 14, Dimension_15 = 15, Dimension_16 = 16, Dimension_17 = 17, Dimension_18 = 18,
    Dimension_19 = 19, Dimension_20 = 20,
}

public static class CellBuildData
{
    public static int Revision { get; set; } = 1;
    public static int GetRevision() => Revision;
}

public static class ElevatorRide
{
    public static bool HasExited { get; set; }

    // The drop-in elevator lets its riders out.
    public static void DropinElevatorExit() => HasExited = true;
}

public static class LayerManager
{
    public static int MASK_WORLD = 1 << 0;
}

public static class AkSoundEngine
{
    public static bool Suspended { get; private set; }

    public static void Suspend(bool renderAnyway) => Suspended = true;
    public static void WakeupFromSuspend() => Suspended = false;
}

public interface IWarpableObject { }

// ---- Warden objectives and world events ----

// Numbers read by src: 0 none, 30-39 partly done, 40 and above done, anything else between 1 and 39 active.
public enum eWardenObjectiveStatus { Undefined = 0, Started = 10, WardenObjectiveItemSolved = 20, PartlySolved = 30, AllSolved = 40 }

public enum eWardenSubObjectiveStatus { None = 0, FindLocationInfo = 1, GoToZone = 2, GoToObjective = 3, ActivateObjective = 4, GoToExit = 5 }

public struct pWardenObjectiveState
{
    public eWardenObjectiveStatus main_status, second_status, third_status;
    public eWardenSubObjectiveStatus main_subObj, second_subObj, third_subObj;
    public int main_chainIndex, second_chainIndex, third_chainIndex;
    public float main_startTime, second_startTime, third_startTime;
    public float extraTime;
    public uint customSubObjectiveHeaderID, customSubObjectiveTextID;
    public bool forceWinOnDeath, exitWaveTriggered;
}

public class WardenObjectiveDataBlock : Il2CppSystem.Object
{
    public uint persistentID;
    public string name = "";
    public LocalizedText MainObjective = new();
}

public class WardenObjectiveManager : MonoBehaviour
{
    public static WardenObjectiveManager Current { get; set; }
    public static pWardenObjectiveState CurrentState { get; set; }
    // The objective of each layer and chain index, and the fragments ReplaceFragmentsInString fills in.
    public static readonly Dictionary<(LG_LayerType Layer, int Index), WardenObjectiveDataBlock> Objectives = new();
    public static readonly Dictionary<string, string> Fragments = new();

    public static bool TryGetWardenObjectiveDataForLayer(LG_LayerType layer, int chainIndex, out WardenObjectiveDataBlock data)
        => Objectives.TryGetValue((layer, chainIndex), out data!);

    public static string? ReplaceFragmentsInString(LG_LayerType layer, int chainIndex, string? input, bool logError)
    {
        if (input == null) return null;
        foreach (var (fragment, text) in Fragments) input = input.Replace(fragment, text);
        return input;
    }

    // The level ends with success.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CheckExpeditionSuccess() => GameStateManager.ChangeState(eGameStateName.ExpeditionSuccess);
}

public class WardenObjectiveEventData : Il2CppSystem.Object
{
    public int Type;
    public int Trigger;
    public LG_LayerType Layer;
    public eDimensionIndex DimensionIndex;
    public int LocalIndex;
    public float Delay;
    public float Duration;
    public bool Enabled = true;
    public uint SoundID;
    public uint DialogueID;
    public uint FogSetting;
    public float FogTransitionDuration;
    public int Count;
    public uint EnemyID;
    public Vector3 Position;
    public LocalizedText WardenIntel;
    public LocalizedText CustomSubObjectiveHeader;
    public LocalizedText CustomSubObjective;
    public LocalizedText SoundSubtitle;
    public string WorldEventObjectFilter = "";
}

public static class WorldEventManager
{
    public static readonly List<WardenObjectiveEventData> Executed = new();

    // Runs a world event: it is kept in Executed; a disabled or missing event is refused.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ExecuteEvent(WardenObjectiveEventData eData, float currentDuration)
    {
        if (eData == null || !eData.Enabled) return false;
        Executed.Add(eData);
        return true;
    }
}

// ---- HUD ----

public class GuiLayer : MonoBehaviour
{
    public bool m_visible = true;

    public bool IsVisible() => m_visible;
    public void SetVisible(bool visible) => m_visible = visible;
}

public class PUI_ObjectiveTimer : MonoBehaviour
{
    public float m_lastSetTimer;
    public bool IsBlinking { get; set; }
    public string CurrentTimerTitle { get; set; } = "";
}

public class PUI_WardenIntel : MonoBehaviour
{
    public string Header = "";
    public string Text = "";
    public float Duration;
    public bool Priority;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowSubObjectiveMessage(string header, string text, float duration)
    {
        Header = header; Text = text; Duration = duration; Priority = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPrioritySubObjectiveMessage(string header, string text, float duration)
    {
        Header = header; Text = text; Duration = duration; Priority = true;
    }
}

public enum eGameEventChatLogType { GameEvent = 0, IncomingChat = 1, OutgoingChat = 2 }

public class PUI_GameEventLog : MonoBehaviour
{
    public readonly List<(string Text, eGameEventChatLogType Type)> Items = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddLogItem(string log, eGameEventChatLogType type) => Items.Add((log, type));
}

public class PlayerGuiLayer : GuiLayer
{
    public PUI_ObjectiveTimer m_objectiveTimer;
    public PUI_WardenIntel m_wardenIntel;
    public PUI_GameEventLog m_gameEventLog;
}

public enum eCM_MenuPage { None = 0, RundownPage = 1, LobbyPage = 2, LoadoutPage = 3, SettingsPage = 4, ExpeditionSuccessPage = 5, ExpeditionFailPage = 6 }

public class MainMenuGuiLayer : GuiLayer
{
    public eCM_MenuPage m_currentPageEnum;
    public readonly Dictionary<eCM_MenuPage, CellMenu.CM_PageBase> Pages = new();

    public CellMenu.CM_PageBase? GetPage(eCM_MenuPage page) => Pages.TryGetValue(page, out var found) ? found : null;

    // Builds a page on its own object and keeps it under its kind.
    public T AddPage<T>(eCM_MenuPage page) where T : CellMenu.CM_PageBase
    {
        var made = new GameObject(typeof(T).Name).AddComponent<T>();
        Pages[page] = made;
        return made;
    }
    public void ChangePage(eCM_MenuPage page) => m_currentPageEnum = page;
}

public static class GuiManager
{
    public static PlayerGuiLayer PlayerLayer { get; set; }
    public static MainMenuGuiLayer MainMenuLayer { get; set; }
}

// ---- Noise ----

public enum NM_NoiseType { Detectable = 0, InstaDetect = 1 }

public class NM_NoiseData : Il2CppSystem.Object
{
    public Agent noiseMaker;
    public NM_NoiseType type;
    public Vector3 position;
    public float radiusMin;
    public float radiusMax;
}

public struct pNM_NoiseData
{
    public pAgent noiseMaker;
    public NM_NoiseType type;
    public Vector3 position;
    public float radiusMin;
    public float radiusMax;
}

public static class NoiseManager
{
    public static pNM_NoiseData LastNoise { get; private set; }
    public static int NoiseCount { get; private set; }

    // A noise made here is sent on as its network form and received.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void MakeNoise(NM_NoiseData noiseData)
    {
        var data = new pNM_NoiseData { type = noiseData.type, position = noiseData.position, radiusMin = noiseData.radiusMin, radiusMax = noiseData.radiusMax };
        data.noiseMaker.Set(noiseData.noiseMaker);
        ReceiveNoise(data);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ReceiveNoise(pNM_NoiseData data)
    {
        LastNoise = data;
        NoiseCount++;
    }
}

// ---- Music and drama ----

public enum MUS_State { Silent = 0, Exploration = 1, Stealth = 2, Encounter = 3, Combat = 4, Survival = 5, Elevator = 6, Lobby = 7 }

public class MusicMachine : Il2CppSystem.Object
{
    public MUS_State CurrentState { get; private set; }

    public void ChangeState(MUS_State state) => CurrentState = state;
}

public class MusicManager : MonoBehaviour
{
    public static MusicManager Current { get; set; }
    public static MusicMachine Machine { get; set; }
}

public class DramaManager : MonoBehaviour
{
    public static DramaManager Current { get; set; }
    public static LG_Area CurrentArea { get; private set; }

    // The player entered an area: its room tone is the one playing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnPlayerEnterArea(LG_Area area) => CurrentArea = area;
}

// ---- Environment ----

public struct pLayerLightState
{
    public byte[] ZoneLightsState;
}

public struct pDimensionLightState
{
    public pLayerLightState[] LayerLightState;
}

public struct pLightSequenceInteraction
{
    public int SectionCount;
    public float SectionDelay;
    public Vector3 Position;
}

public struct pEnvironmentState
{
    public pDimensionLightState[] DimensionLightState;
    public pLightSequenceInteraction LatestLightSequenceInteraction;
}

public class EnvironmentStateReplicator : Il2CppSystem.Object
{
    public pEnvironmentState State;
}

public class EnvironmentStateManager : MonoBehaviour
{
    public static EnvironmentStateManager Current { get; set; }
    public EnvironmentStateReplicator m_stateReplicator = new();
    // The fog each dimension shows now (fog data block id).
    public readonly Dictionary<eDimensionIndex, uint> CurrentFog = new();

    public static uint GetCurrentFogID(eDimensionIndex dimension)
        => Current != null && Current.CurrentFog.TryGetValue(dimension, out var fog) ? fog : 0u;

    public void SetFog(eDimensionIndex dimension, uint fogId) => CurrentFog[dimension] = fogId;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStateChange(pEnvironmentState newState) => m_stateReplicator.State = newState;
}

public class PreLitVolume : MonoBehaviour
{
    public static PreLitVolume Current { get; set; }
    public float m_fogDensity;
    public float m_densityHeightMaxBoost;
}

// ---- Level leftovers: waves, spitters, fog turbines, timed interactions ----

public class SurvivalWaveSettingsDataBlock : Il2CppSystem.Object
{
    public uint persistentID;
    public string name = "";
}

public enum SurvivalWaveSpawnType { InRelationToClosestAlivePlayer = 0, InSuppliedCourseNodeZone = 1, InSuppliedCourseNode = 2, FromElevatorDirection = 3 }

public class SurvivalWave : MonoBehaviour
{
    public SurvivalWaveSettingsDataBlock m_settings;
    public uint m_populationDataID;
    public SurvivalWaveSpawnType m_spawnType;
    public bool m_isActive;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartWave() => m_isActive = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopWave() => m_isActive = false;
}

public class InfectionSpitter : MonoBehaviour
{
    public static Il2CppSystem.Collections.Generic.List<InfectionSpitter> s_allSpitters = new();

    public bool m_isExploding;
    public bool m_isGlued;
    public ushort m_spitterIndex;
    public Vector3 m_position;

    public void SetExploding(bool exploding) => m_isExploding = exploding;
    public void SetGlued(bool glued) => m_isGlued = glued;
}

public enum eCarryItemWithGlobalStateOwner : byte { None = 0, Player = 1, Static = 2 }

public struct pCarryItemWithGlobalState_State
{
    public byte status;
    public eCarryItemWithGlobalStateOwner owner;
    public Vector3 staticPosition;
    public SNetStructs.pPlayer player;
}

public class HeavyFogRepellerGlobalState : MonoBehaviour
{
    public pCarryItemWithGlobalState_State m_lastState;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStateChange(pCarryItemWithGlobalState_State newState) => m_lastState = newState;
}

public class Interact_Timed : MonoBehaviour
{
    public PlayerAgent? m_interactor;
    public bool m_isInteracting;

    // A player started (state true) or stopped holding the interaction.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnInteractorStateChanged(PlayerAgent sourceAgent, bool state)
    {
        m_isInteracting = state;
        m_interactor = state ? sourceAgent : null;
    }
}

public class CoroutineManager : MonoBehaviour
{
    public static CoroutineManager Current { get; set; }
    public static readonly List<Coroutine> Stopped = new();

    /// <summary>
    /// This only records the coroutine in Stopped and stops nothing, unlike Unity's
    /// MonoBehaviour.StopCoroutine, which this static method hides and which ends the running
    /// coroutine.
    /// </summary>
    public static new void StopCoroutine(Coroutine coroutine) => Stopped.Add(coroutine);
}

// A thrown grenade; enabled while it runs.
public class GrenadeBase : Item { }

// ---- Player looks (rig and default outfits) ----

public class PlayerSyncModelData : MonoBehaviour
{
    public Transform ItemAlign;
}

public static class DefaultCharacterLayouts
{
    public class Layout
    {
        public string Face;
        public readonly Dictionary<ClothesType, uint> Items = new();

        public uint GetItemId(ClothesType type) => Items.TryGetValue(type, out var id) ? id : 0u;
    }

    // The default outfit of each of the four characters; the host fills them.
    public static readonly Layout[] Layouts = { new(), new(), new(), new() };

    public static Layout GetDefaultVanityItems(int characterIndex) => Layouts[characterIndex & 3];
}

// Puts clothes on a character rig: keeps what was put on.
public class RuntimeRigSwitch : Il2CppSystem.Object
{
    public readonly GameObject Rig;
    public readonly Dictionary<ClothesType, string> Named = new();
    public readonly List<VanityItemsTemplateDataBlock> Worn = new();

    public RuntimeRigSwitch(GameObject rig) => Rig = rig;

    public void Equip(ClothesType type, string name, bool sync) => Named[type] = name;
    public void Equip(VanityItemsTemplateDataBlock item, bool sync) => Worn.Add(item);
}
