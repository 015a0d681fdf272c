/*
 * Sets up a replay recording and playback mod when the game loads it. Load reads the settings and
 * picks the folder recordings go to, falling back to the folder beside the game when the chosen
 * one fails. It then decides whether this process may record, and hooks level, game state and
 * per-frame handlers. The replay list and screen load in every case. ChooseFolder checks a chosen
 * folder by creating it and writing and deleting an empty file in it.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using GTFO.API;

namespace ForgeReplay
{
    [BepInPlugin(Id, "Forge Replay", Version)]
    [BepInDependency("EvtaNix.ForgeCore", ">=1.0.5")]
    [BepInDependency("dev.gtfomodding.gtfo-api", ">=0.6.1")]
    internal sealed class Plugin : BasePlugin
    {
        internal const string Id = "EvtaNix.ForgeReplay";
        internal const string Version = "1.0.4";

        /// <summary>
        /// Stays null until Load assigns it, and ChooseFolder's failure path logs through it, so it
        /// must be set before the folder is chosen.
        /// </summary>
        internal static ForgeCore.ModLog Logger { get; private set; } = null!;
        internal static ConfigEntry<bool> RecordingEnabled = null!;
        internal static ConfigEntry<int> DiskLimitMb = null!;
        internal static string ReplayFolder = "";

        // Off when the command line carries --forge-replay-no-recording, or when the setting is off.
        internal static bool RecordingAllowed => !_sessionRecordingOff && RecordingEnabled.Value;
        /// <summary>
        /// Set once in Load from an exact match of a command line argument, and not changed
        /// afterwards.
        /// </summary>
        private static bool _sessionRecordingOff;

        // The folder the player chose, when it could not be used.
        internal static string? UnusableFolder;

        public override void Load()
        {
            // Assigned first because ReplayLibrary.ConversionFailed and ChooseFolder's error path
            // both need the logger.
            Logger = ForgeCore.Log.For(Id);
            ReplayLibrary.ConversionFailed = Logger.ErrorOnce;

            // Where recordings are kept: what the player chose, or the folder beside the game when that cannot be used.
            var chosen = Config.Bind<string>("Recording", "Folder", "", "Where recordings are kept, as a full path. "
                + "Empty: the replay folder beside the game, which every mod manager profile shares. A folder that does not exist "
                + "is created; one that cannot be created or written is not used, the replay folder beside the game is, and the "
                + "replays list says so. Changing it does not move the recordings already in the old place: move them yourself. "
                + "Takes effect when the game starts.").Value;
            _sessionRecordingOff = System.Array.IndexOf(
                System.Environment.GetCommandLineArgs(), "--forge-replay-no-recording") >= 0;
            // When this process is kept from recording, the chosen folder is only checked for
            // being a full path and is neither created nor written. A relative entry such as
            // "replays" throws ArgumentException and falls back to the standard folder.
            ReplayFolder = ChooseFolder(chosen, System.IO.Path.Combine(Paths.GameRootPath, "replay"), probe: !_sessionRecordingOff);
            // Must be bound before RecordingAllowed is read below, since that property
            // dereferences it.
            RecordingEnabled = Config.Bind<bool>("Recording", "Enabled", true, "Record every level into the replay folder (Recording.Folder).");
            if (_sessionRecordingOff)
                Log.LogWarning($"ForgeReplay recording suppressed for this process (pid {System.Environment.ProcessId}) by --forge-replay-no-recording");

            // Checked once at load, so turning the setting on later does not run these preparation
            // steps in this process.
            if (RecordingAllowed)
            {
                Session.PrepareContent();
                // Waits until the chainloader has finished loading plugins before running
                // PreparePlugins.
                IL2CPPChainloader.Instance.Finished += Session.PreparePlugins;
            }
            DiskLimitMb = Config.Bind<int>("Recording", "DiskLimitMB", 200, "The most the replay folder may take, in MB (0: no limit). "
                + "Past it the oldest recordings that are not starred are deleted, as are those beyond the newest 20; starred ones "
                + "are never deleted.");

            // These hooks are registered whether recording is allowed or not.
            LevelAPI.OnBuildDone += Session.BuildDone;
            LevelAPI.OnLevelCleanup += Session.LevelCleanup;
            LevelAPI.OnLevelCleanup += Replayer.Stop;
            LevelAPI.OnEnterLevel += Replayer.Entered;
            EventAPI.OnGameStateChanged += Session.StateChanged;
            Hooks.Install();
            FirstPerson.Install();
            HostSync.Install();
            var ui = ForgeUI.UIKit.Mod(Id);

            // Loaded whether replay writing is on or off: replays already kept can still be watched.
            ReplayList.Load(ui);
            ReplayScreen.Load(ui);
            // Hovering or confirming a button in this mod plays the game's menu sounds.
            ForgeUI.HudPointer.ButtonSound = kind => {
                string? name = kind == ForgeUI.HudPointer.ButtonSoundKind.Hover ? "GAME_MENU_HOVER"
                    : kind == ForgeUI.HudPointer.ButtonSoundKind.Confirm ? "GAME_MENU_CONFIRM" : null;
                if (name != null && ForgeAudio.AudioKit.TryGameEventId(name, out var id))
                    ForgeAudio.AudioKit.PlayGameEvent(id);
            };
            ForgeCore.Frame.OnUpdate(Id, PlayerRecorder.Tick);
            ForgeCore.Frame.OnUpdate(Id, HostSync.Tick);
            ForgeCore.Frame.OnUpdate(Id, Session.HeaderTick);
            ForgeCore.Frame.OnUpdate(Id, Session.WatchReplayLoad);
            ForgeCore.Frame.OnUpdate(Id, Session.RaiseFinished);
            ForgeCore.Frame.OnUpdate(Id, Replayer.Tick);
            ForgeCore.Frame.OnUpdate(Id, ReplayList.Tick);
            ForgeCore.Frame.OnUpdate(Id, ReplayScreen.Tick);
        }

        /// <summary>
        /// Blank or whitespace input returns standard. Otherwise the trimmed path must be rooted.
        /// With probing, the folder is created and written to, and the normalized full path is
        /// returned. Any listed exception records the untrimmed input in UnusableFolder and returns
        /// standard.
        /// </summary>
        private static string ChooseFolder(string chosen, string standard, bool probe)
        {
            if (string.IsNullOrWhiteSpace(chosen))
                return standard;
            try
            {
                var full = chosen.Trim();
                if (!System.IO.Path.IsPathRooted(full))
                    throw new System.ArgumentException("not a full path");
                // Returns the trimmed path without GetFullPath normalization.
                if (!probe)
                    return full;
                System.IO.Directory.CreateDirectory(full);
                // A folder the account can see and cannot write in cannot be recorded into, which is the same as no folder.
                var probeFile = System.IO.Path.Combine(full, ".forge-replay-write-test");
                System.IO.File.WriteAllBytes(probeFile, System.Array.Empty<byte>());
                System.IO.File.Delete(probeFile);
                // Normalizes the path, so "C:\a\..\b" becomes "C:\b".
                return System.IO.Path.GetFullPath(full);
            }
            catch (System.Exception exception) when (exception is System.IO.IOException
                || exception is System.UnauthorizedAccessException
                || exception is System.ArgumentException
                || exception is System.NotSupportedException
                || exception is System.Security.SecurityException)
            {
                UnusableFolder = chosen;
                Logger.Error($"Recording.Folder {chosen} cannot be used, recordings stay in {standard}: {exception.Message}");
                return standard;
            }
        }

        /// <summary>
        /// Returns false and removes none of the hooks or ticks registered in Load.
        /// </summary>
        public override bool Unload() => false;
    }
}
