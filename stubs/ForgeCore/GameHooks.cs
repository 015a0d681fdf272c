// Replacement for the plug-in maker's ForgeCore library, written from the plug-in's calls.
// The named brackets around the game stand-in's methods (see Bracket.cs for how they are put on).
using Agents;
using ChainedPuzzles;
using Enemies;
using Gear;
using LevelGeneration;
using Player;
using UnityEngine;

namespace ForgeCore
{
    public enum PlayerReceiveKind { Enemy, EnemyProjectile, EnemyWithAttacker, EnemyProjectileWithAttacker, ErrorAlarm, WorldHazard }

    public readonly record struct PlayerReceive(Dam_PlayerDamageBase Receiver, PlayerReceiveKind Kind, float Damage, Agent? Source);

    public readonly record struct EnemyDamageCall(Dam_EnemyDamageBase Receiver, float Damage, Agent? Source, Vector3 Position,
        Vector3 Direction, int LimbId, uint GearCategoryId);

    public enum SentryStep { Placed, PickedUp, Destroyed, Despawned }

    public readonly record struct SentryLifecycleCall(SentryStep Step, SentryGunInstance Sentry);

    public readonly record struct ReactorMessageCall(LG_WardenObjective_Reactor Reactor, bool Visible, string Message, string TimerPrefix, string TimerSuffix);

    public readonly record struct WorldEventCall(WardenObjectiveEventData Data, float Duration, bool Result);

    public readonly record struct IntelCall(PUI_WardenIntel Intel, string Header, string NewText, float Duration);

    // A survival wave about to start; Refuse() keeps it from starting.
    public sealed class SurvivalWaveStart
    {
        public SurvivalWave Wave { get; }
        public bool Refused { get; private set; }
        public SurvivalWaveStart(SurvivalWave wave) => Wave = wave;
        public void Refuse() => Refused = true;
    }

    public static class GameHooks
    {
        private static HookTarget<A> On<A>(Type type, string method, Func<object?, object?[], A> make) => new(type, method, make);

        private static Bracket<A> Make<A>(string name, Type type, string method, Func<object?, object?[], A> make) =>
            new(name, [On(type, method, make)]);

        private static T Arg<T>(object?[] args, int i) => (T)args[i]!;

        // Enums and integers of any width in an argument slot, read as an int.
        private static int Int(object?[] args, int i) => Convert.ToInt32(args[i]);

        private static Bracket<T> Own<T>(string name, string method) => Make(name, typeof(T), method, (i, _) => (T)i!);

        public static readonly Bracket<FirstPersonItemHolder> FirstPersonHolderLateUpdate = Own<FirstPersonItemHolder>(nameof(FirstPersonHolderLateUpdate), "LateUpdate");
        public static readonly Bracket<MeleeWeaponFirstPerson> MeleeAttackDamage = Own<MeleeWeaponFirstPerson>(nameof(MeleeAttackDamage), "DoAttackDamage");
        public static readonly Bracket<ResourcePackFirstPerson> ResourcePackApplied = Own<ResourcePackFirstPerson>(nameof(ResourcePackApplied), "ApplyPack");
        public static readonly Bracket<EnemyAgent> EnemyDead = Own<EnemyAgent>(nameof(EnemyDead), "OnDead");

        public static readonly Bracket<PlayerReceive> PlayerReceived = Make(nameof(PlayerReceived), typeof(Dam_PlayerDamageBase), "ReceiveDamage",
            (i, a) => new PlayerReceive((Dam_PlayerDamageBase)i!, (PlayerReceiveKind)Int(a, 0), Arg<float>(a, 1), (Agent?)a[2]));

        public static readonly Bracket<EnemyDamageCall> EnemyDamageReceived = Make(nameof(EnemyDamageReceived), typeof(Dam_EnemyDamageBase), "ProcessReceivedDamage",
            (i, a) => new EnemyDamageCall((Dam_EnemyDamageBase)i!, Arg<float>(a, 0), (Agent?)a[1], Arg<Vector3>(a, 2), Arg<Vector3>(a, 3),
                Int(a, 4), Convert.ToUInt32(a[5])));

        public static readonly Bracket<Dam_SyncedDamageBase> HealthSetReceived = Own<Dam_SyncedDamageBase>(nameof(HealthSetReceived), "ReceiveSetHealth");
        public static readonly Bracket<Dam_EnemyDamageLimb_Custom> EnemyCustomLimbDestroyed = Own<Dam_EnemyDamageLimb_Custom>(nameof(EnemyCustomLimbDestroyed), "DestroyLimb");

        public static readonly Bracket<(Dam_EnemyDamageBase, pBulletDamageData)> EnemyBulletReceived = Make(nameof(EnemyBulletReceived),
            typeof(Dam_EnemyDamageBase), "ReceiveBulletDamage", (i, a) => ((Dam_EnemyDamageBase)i!, Arg<pBulletDamageData>(a, 0)));
        public static readonly Bracket<(Dam_EnemyDamageBase, pFullDamageData)> EnemyMeleeReceived = Make(nameof(EnemyMeleeReceived),
            typeof(Dam_EnemyDamageBase), "ReceiveMeleeDamage", (i, a) => ((Dam_EnemyDamageBase)i!, Arg<pFullDamageData>(a, 0)));
        public static readonly Bracket<(Dam_EnemyDamageBase, pExplosionDamageData)> EnemyExplosionReceived = Make(nameof(EnemyExplosionReceived),
            typeof(Dam_EnemyDamageBase), "ReceiveExplosionDamage", (i, a) => ((Dam_EnemyDamageBase)i!, Arg<pExplosionDamageData>(a, 0)));

        // Each weapon class declares its own Fire, so each is bracketed on its own.
        public static class Fire
        {
            public static readonly Bracket<BulletWeapon> BulletWeapon = Own<BulletWeapon>("Fire.BulletWeapon", "Fire");
            public static readonly Bracket<Shotgun> Shotgun = Own<Shotgun>("Fire.Shotgun", "Fire");
            public static readonly Bracket<BulletWeaponSynced> BulletWeaponSynced = Own<BulletWeaponSynced>("Fire.BulletWeaponSynced", "Fire");
            public static readonly Bracket<ShotgunSynced> ShotgunSynced = Own<ShotgunSynced>("Fire.ShotgunSynced", "Fire");
        }

        public static readonly RayBracket AlignedRay = new();

        public static readonly Bracket<MWS_Push> PushEntered = Own<MWS_Push>(nameof(PushEntered), "Enter");
        public static readonly Bracket<PLOC_Downed> PlayerRevived = Own<PLOC_Downed>(nameof(PlayerRevived), "OnPlayerRevived");

        public static readonly Bracket<(LG_WeakDoor, pDoorState)> WeakDoorState = Make(nameof(WeakDoorState), typeof(LG_WeakDoor), "OnSyncDoorStateChange",
            (i, a) => ((LG_WeakDoor)i!, Arg<pDoorState>(a, 0)));
        public static readonly Bracket<(ChainedPuzzleInstance, pChainedPuzzleState, pChainedPuzzleState)> PuzzleState = Make(nameof(PuzzleState),
            typeof(ChainedPuzzleInstance), "OnStateChange", (i, a) => ((ChainedPuzzleInstance)i!, Arg<pChainedPuzzleState>(a, 0), Arg<pChainedPuzzleState>(a, 1)));

        public static readonly Bracket<(ES_HibernateWakeUp, float, float, bool)> HibernateWakeActivated = Make(nameof(HibernateWakeActivated),
            typeof(ES_HibernateWakeUp), "ActivateState", (i, a) => ((ES_HibernateWakeUp)i!, Arg<float>(a, 0), Arg<float>(a, 1), Arg<bool>(a, 2)));
        public static readonly Bracket<(ES_HibernateWakeUp, bool, int, float, bool)> HibernateWakeupStarted = Make(nameof(HibernateWakeupStarted),
            typeof(ES_HibernateWakeUp), "StartWakeUp", (i, a) => ((ES_HibernateWakeUp)i!, Arg<bool>(a, 0), Int(a, 1), Arg<float>(a, 2), Arg<bool>(a, 3)));

        public static readonly Bracket<SurvivalWave> WaveStopped = Own<SurvivalWave>(nameof(WaveStopped), "StopWave");
        public static readonly Bracket<SurvivalWaveStart> SurvivalWaveStarted = new(nameof(SurvivalWaveStarted),
            [On(typeof(SurvivalWave), "StartWave", (i, _) => new SurvivalWaveStart((SurvivalWave)i!))], refused: call => call.Refused);

        public static readonly Bracket<(LG_ComputerTerminalCommandInterpreter, int, string)> TerminalCommand = Make(nameof(TerminalCommand),
            typeof(LG_ComputerTerminalCommandInterpreter), "ReceiveCommand", (i, a) => ((LG_ComputerTerminalCommandInterpreter)i!, Int(a, 0), (string)a[1]!));
        public static readonly Bracket<(LG_PowerGenerator_Core, pPowerGeneratorState)> GeneratorState = Make(nameof(GeneratorState),
            typeof(LG_PowerGenerator_Core), "OnSyncStatusChanged", (i, a) => ((LG_PowerGenerator_Core)i!, Arg<pPowerGeneratorState>(a, 0)));
        public static readonly Bracket<(LG_PickupItem_Sync, pPickupItemState, pPickupItemState)> PickupItemState = Make(nameof(PickupItemState),
            typeof(LG_PickupItem_Sync), "OnStateChange", (i, a) => ((LG_PickupItem_Sync)i!, Arg<pPickupItemState>(a, 0), Arg<pPickupItemState>(a, 1)));

        public static readonly Bracket<SentryLifecycleCall> SentryLifecycle = new(nameof(SentryLifecycle),
        [
            On(typeof(SentryGunInstance), "OnSpawn", (i, _) => new SentryLifecycleCall(SentryStep.Placed, (SentryGunInstance)i!)),
            On(typeof(SentryGunInstance), "SyncedPickup", (i, _) => new SentryLifecycleCall(SentryStep.PickedUp, (SentryGunInstance)i!)),
            On(typeof(SentryGunInstance), "OnDestroyed", (i, _) => new SentryLifecycleCall(SentryStep.Destroyed, (SentryGunInstance)i!)),
            On(typeof(SentryGunInstance), "OnDespawn", (i, _) => new SentryLifecycleCall(SentryStep.Despawned, (SentryGunInstance)i!)),
        ]);
        public static readonly Bracket<SentryGunInstance_Firing_Bullets> SentryFired = Own<SentryGunInstance_Firing_Bullets>(nameof(SentryFired), "FireBullet");
        public static readonly Bracket<MineDeployerInstance> MineSpawned = Own<MineDeployerInstance>(nameof(MineSpawned), "OnSpawn");
        public static readonly Bracket<(MineDeployerInstance, PlayerAgent?)> MinePickedUp = Make(nameof(MinePickedUp),
            typeof(MineDeployerInstance), "SyncedPickup", (i, a) => ((MineDeployerInstance)i!, (PlayerAgent?)a[0]));

        public static readonly Bracket<ES_ScoutScream> ScoutScreamActivated = Own<ES_ScoutScream>(nameof(ScoutScreamActivated), "ActivateState");
        public static readonly Bracket<ItemEquippable> ReloadTriggered = Own<ItemEquippable>(nameof(ReloadTriggered), "TryTriggerReloadAnimationSequence");
        public static readonly Bracket<ES_Scream> EnemyScreamStarted = Own<ES_Scream>(nameof(EnemyScreamStarted), "ActivateState");
        public static readonly Bracket<ES_Scream> EnemyScreamed = Own<ES_Scream>(nameof(EnemyScreamed), "Scream");
        public static readonly Bracket<(ES_EnemyAttackBase, Vector3, int)> EnemyAttackStarted = Make(nameof(EnemyAttackStarted),
            typeof(ES_EnemyAttackBase), "ActivateState", (i, a) => ((ES_EnemyAttackBase)i!, Arg<Vector3>(a, 0), Int(a, 1)));
        public static readonly Bracket<ES_Hitreact> EnemyHitreacted = Own<ES_Hitreact>(nameof(EnemyHitreacted), "ActivateState");
        public static readonly Bracket<ES_ScoutDetection> ScoutDetectionEntered = Own<ES_ScoutDetection>(nameof(ScoutDetectionEntered), "CommonEnter");
        public static readonly Bracket<EnemyAI> EnemyTargetInjected = Own<EnemyAI>(nameof(EnemyTargetInjected), "SetTarget");
        public static readonly Bracket<(EB_Hibernating, NM_NoiseData, float)> HibernatingNoiseHeard = Make(nameof(HibernatingNoiseHeard),
            typeof(EB_Hibernating), "OnNoise", (i, a) => ((EB_Hibernating)i!, (NM_NoiseData)a[0]!, Arg<float>(a, 1)));
        public static readonly Bracket<ES_Hibernate> HibernateDetectionStarted = Own<ES_Hibernate>(nameof(HibernateDetectionStarted), "StartDetection");
        public static readonly Bracket<ES_Hibernate> HibernateDetectionEnded = Own<ES_Hibernate>(nameof(HibernateDetectionEnded), "EndDetection");
        public static readonly Bracket<NM_NoiseData> NoiseMade = Make(nameof(NoiseMade), typeof(NoiseManager), "MakeNoise", (_, a) => (NM_NoiseData)a[0]!);

        public static readonly Bracket<(LG_ResourceContainer_Sync, pResourceContainerItemState)> ResourceContainerState = Make(nameof(ResourceContainerState),
            typeof(LG_ResourceContainer_Sync), "OnStateChange", (i, a) => ((LG_ResourceContainer_Sync)i!, Arg<pResourceContainerItemState>(a, 1)));
        public static readonly Bracket<(LG_WardenObjective_Reactor, pReactorState, pReactorState)> ReactorState = Make(nameof(ReactorState),
            typeof(LG_WardenObjective_Reactor), "OnStateChange", (i, a) => ((LG_WardenObjective_Reactor)i!, Arg<pReactorState>(a, 0), Arg<pReactorState>(a, 1)));
        public static readonly Bracket<ReactorMessageCall> ReactorMessage = Make(nameof(ReactorMessage), typeof(LG_WardenObjective_Reactor), "SetGUIMessage",
            (i, a) => new ReactorMessageCall((LG_WardenObjective_Reactor)i!, Arg<bool>(a, 0), (string)a[1]!, (string)a[2]!, (string)a[3]!));
        public static readonly Bracket<(string, int)> GameLogAdded = Make(nameof(GameLogAdded), typeof(PUI_GameEventLog), "AddLogItem",
            (_, a) => ((string)a[0]!, Int(a, 1)));

        public static readonly Bracket<WorldEventCall> WorldEventExecuted = new(nameof(WorldEventExecuted),
            [On(typeof(WorldEventManager), "ExecuteEvent", (_, a) => new WorldEventCall((WardenObjectiveEventData)a[0]!, Arg<float>(a, 1), false))],
            finish: (call, result) => call with { Result = result is true });
        public static readonly Bracket<IntelCall> SubObjectiveShown = Make(nameof(SubObjectiveShown), typeof(PUI_WardenIntel), "ShowSubObjectiveMessage",
            (i, a) => new IntelCall((PUI_WardenIntel)i!, (string)a[0]!, (string)a[1]!, Arg<float>(a, 2)));
        public static readonly Bracket<IntelCall> PrioritySubObjectiveShown = Make(nameof(PrioritySubObjectiveShown), typeof(PUI_WardenIntel),
            "ShowPrioritySubObjectiveMessage", (i, a) => new IntelCall((PUI_WardenIntel)i!, (string)a[0]!, (string)a[1]!, Arg<float>(a, 2)));

        public static readonly Bracket<WardenObjectiveManager?> ExpeditionSuccessCheck = Make(nameof(ExpeditionSuccessCheck), typeof(WardenObjectiveManager),
            "CheckExpeditionSuccess", (i, _) => (WardenObjectiveManager?)i);
        public static readonly Bracket<(ChainedPuzzleInstance, int)> ChainedPuzzleInteract = Make(nameof(ChainedPuzzleInteract), typeof(ChainedPuzzleInstance),
            "AttemptInteract", (i, a) => ((ChainedPuzzleInstance)i!, Int(a, 0)));
    }
}
