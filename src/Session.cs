/*
 * Records a played level to a replay file. After a level is built, BuildDone prepares a header
 * describing the level, its seeds, the installed plugins and content, its generation fingerprint
 * and each player's loadout. HeaderTick builds that header one step per call; its last step opens
 * a chunk file and starts player recording. Plugin and content lists are gathered on background
 * tasks and are only waited on when the header needs them. Close stops recording and disposes the
 * file, then prunes the folder and reads the finished file on a worker, queueing it for
 * RaiseFinished. WatchReplayLoad and StateChanged time how a pending replay loads and log slow or
 * failed loads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using ForgeCore;
using Player;
using SNetwork;
using UnityEngine;
using Gear;
using Il2CppInterop.Runtime.InteropTypes;

namespace ForgeReplay;

internal static class Session
{
    // The carried gear slots and the outfit slots that make up a player's loadout.
    private static readonly InventorySlot[] LoadoutSlots =
        { InventorySlot.GearStandard, InventorySlot.GearSpecial, InventorySlot.GearMelee, InventorySlot.GearClass };
    private static readonly ClothesType[] OutfitSlots =
        { ClothesType.Helmet, ClothesType.Torso, ClothesType.Legs, ClothesType.Backpack, ClothesType.Palette };

    internal static ReplayHeader? Header { get; private set; }
    internal static string? FilePath { get; private set; }

    // Set when the expedition ends in success or failure; stays Left otherwise.
    internal static Outcome Outcome { get; private set; } = Outcome.Left;

    private static FileStream? _stream;
    private static ChunkWriter? _writer;
    private static List<PluginEntry>? _plugins;
    private static Task<List<PluginEntry>>? _pluginsTask;
    private static Task<List<ContentEntry>>? _content;
    /// <summary>
    /// The header steps still to run, or null when no header is in progress.
    /// </summary>
    private static IEnumerator<string>? _header;

    // Counts look changes so that a player's loadout key changes along with the look.
    private static long _looksChanged;
    private static bool _watchingLooks;

    // Recordings finished off the main thread, waiting to be announced.
    private static readonly ConcurrentQueue<ReplayEntry> Closed = new();

    // Times how long a pending replay takes to get its level built and entered.
    private static readonly Stopwatch LoadClock = new();
    private static readonly LoadWatch Load = new();
    /// <summary>
    /// The previous value of Replayer.Pending != null, kept so WatchReplayLoad reacts only when it
    /// changes.
    /// </summary>
    private static bool _pending;

    /// Looks the plugins up, off the calling thread, so the build is not asked to wait for it.
    internal static void PreparePlugins()
    {
        // Only the first call starts the task, and the task is never cleared, so plugins are
        // listed at most once.
        if (_pluginsTask != null) return;
        _pluginsTask = Task.Run(() =>
        {
            var found = new List<PluginEntry>();
            foreach (var p in ForgeCore.InstalledPlugins.List())
                found.Add(new PluginEntry(p.Guid, p.Version, p.DllHash));
            return found;
        });
    }

    internal static IReadOnlyList<PluginEntry> PluginsHere()
    {
        if (_plugins != null) return _plugins;
        // Blocks until the task finishes. The result, or an empty list on failure, is cached, so a
        // failure is not retried.
        try { PreparePlugins(); return _plugins = _pluginsTask!.Result; }
        catch (Exception ex) { Plugin.Logger.Error($"Listing the installed plugins failed: {ex.Message}"); return _plugins = new List<PluginEntry>(); }
    }

    /// Fingerprints the installed mods, off the calling thread, on its own, so the replay still gets its header if this does not come through.
    internal static void PrepareContent()
    {
        if (_content != null) return;
        _content = Task.Run(() =>
        {
            var found = new List<ContentEntry>();
            foreach (var p in ForgeCore.InstalledPlugins.ContentPrints())
                found.Add(new ContentEntry(p.Package, p.Hash));
            return found;
        });
    }

    internal static IReadOnlyList<ContentEntry> ContentHere()
    {
        // The task is kept rather than the list. Repeat calls return the same finished result, but
        // after a failure each call logs again and returns a new empty list.
        PrepareContent();
        try { return _content!.Result; }
        catch (Exception ex) { Plugin.Logger.Error($"Fingerprinting the installed content failed: {ex.Message}"); return new List<ContentEntry>(); }
    }

    // Starts putting together the header for the level that was just built; the steps run one per HeaderTick.
    internal static void BuildDone()
    {
        // Drops any header still in progress from an earlier build before deciding whether to
        // record.
        _header = null;
        if (!Plugin.RecordingAllowed) return;
        try
        {
            if (!Level.TryCurrentLevel(out var level, out var seeds)) throw new InvalidOperationException("The game cannot say which level was built.");
            // Only creates the enumerator. Nothing in HeaderSteps runs until the first HeaderTick
            // calls MoveNext.
            _header = HeaderSteps(level, seeds).GetEnumerator();
        }
        catch (Exception ex) { Plugin.Logger.Error($"Recording the level header failed: {ex}"); }
    }

    internal static void HeaderTick()
    {
        if (_header == null) return;
        // Each call runs up to the next yield. When the steps finish or throw, the enumerator is
        // dropped, so later ticks do nothing.
        try { if (!_header.MoveNext()) _header = null; }
        catch (Exception ex) { _header = null; Plugin.Logger.Error($"Recording the level header failed: {ex}"); }
    }

    private static IEnumerable<string> HeaderSteps(LevelId level, LevelSeeds seeds)
    {
        GenerationFingerprint? generation = null;
        // Passes on each fingerprint step as its own tick. The callback stores the result, so
        // generation stays null if it never fires.
        foreach (var part in Level.FingerprintSteps(found => generation = found)) yield return part;
        if (generation == null) throw new InvalidOperationException("The level has no built floor to fingerprint.");

        var header = new ReplayHeader
        {
            ReplayVersion = "1.0.4",
            GameRevision = CellBuildData.GetRevision(),
            RundownId = level.RundownId,
            Tier = level.Tier,
            Index = level.Index,
            RundownName = RundownNames.Loaded(level.RundownId) ?? "",
            BuildSeed = seeds.BuildSeed,
            HostIdSeed = seeds.HostIdSeed,
            SessionSeed = seeds.SessionSeed,
            GenerationHash = generation.Whole,
            RecorderName = SNet.LocalPlayer?.NickName ?? "",
            RecorderIsHost = ForgeCore.Session.IsHost,
            Start = !ForgeCore.Session.IsHost && SNet.IsInDropin ? StartMode.MidJoin : StartMode.Launch,
        };
        // These block here if the background lists are not ready yet.
        header.Plugins.AddRange(PluginsHere());
        header.Content.AddRange(ContentHere());
        foreach (var (name, hash) in generation.Sections) header.GenerationSections.Add(new NamedHash(name, hash));

        // Checks slots 0 to 3 and skips empty ones. RecorderSlot keeps its default if no local
        // non-bot player is found.
        for (var i = 0; i < 4; i++)
        {
            var player = SNet.Slots.GetPlayerInSlot(i);
            if (player == null) continue;
            header.Players.Add(new PlayerEntry(i, player.NickName, Loadout(player)));
            if (player.IsLocal && !player.IsBot) header.RecorderSlot = i;
        }

        Header = header;
        // One more yield after publishing the header, so the file is opened on the following tick.
        // Open runs inside the final MoveNext, which then returns false.
        yield return "header";
        Open(level, header);
    }

    // One line per carried gear slot, then a line for the outfit and one for the look.
    internal static string Loadout(SNetwork.SNet_Player player)
    {
        // With four gear slots the result has six lines: four gear JSON strings, then the outfit,
        // then the look. It is empty when there is no backpack.
        if (!PlayerBackpackManager.TryGetBackpack(player, out var backpack)) return "";
        var parts = new string[LoadoutSlots.Length + 2];
        for (var i = 0; i < LoadoutSlots.Length; i++)
        {
            var gear = GearAt(backpack, LoadoutSlots[i]);
            // An empty slot still gives a line, so each part keeps its position. Newlines are
            // flattened so each gear stays on one line.
            parts[i] = gear == null ? "" : gear.ToJSON().Replace("\n", " ");
        }
        parts[LoadoutSlots.Length] = Outfit(backpack);
        parts[LoadoutSlots.Length + 1] = Look(player);
        return string.Join("\n", parts);
    }

    private static string Look(SNetwork.SNet_Player player)
    {
        var described = ForgeVisual.PlayerLooks.Describe(player);
        if (described == null) return "";
        var look = described.Value;
        // Written as the provider id, a space, then the look data in Base64.
        return look.ProviderId + " " + Convert.ToBase64String(look.Data);
    }

    private static string Outfit(PlayerBackpack backpack)
    {
        var parts = new string[OutfitSlots.Length];
        // The five vanity values are written in invariant culture and joined by spaces.
        for (var i = 0; i < parts.Length; i++) parts[i] = backpack.GetBackpackVanityItem(OutfitSlots[i]).ToString(CultureInfo.InvariantCulture);
        return string.Join(" ", parts);
    }

    /// A number over a player's carried gear, outfit and look changes, for spotting a changed loadout cheaply.
    /// -1 when the player has no backpack.
    internal static long LoadoutKey(SNetwork.SNet_Player player)
    {
        if (!PlayerBackpackManager.TryGetBackpack(player, out var backpack)) return -1;
        // Subscribes on the first call only. Look changes before that call are not counted.
        if (!_watchingLooks)
        {
            _watchingLooks = true;
            ForgeVisual.PlayerLooks.Changed += _ => _looksChanged++;
        }
        // Seeding with the change counter means any look change alters every player's key from
        // then on.
        long h = 17 + _looksChanged;
        foreach (var slot in LoadoutSlots)
        {
            // Polynomial hash that wraps on overflow. With no look changes and all slots empty, h
            // is 17, then 17 × 1000003 = 17000051 after the first slot.
            unchecked { h *= 1000003; }
            var gear = GearAt(backpack, slot);
            // Adding checksum + 1 keeps an empty slot, which adds 0, apart from a gear whose
            // checksum is 0.
            unchecked { h += gear == null ? 0 : gear.GetChecksum() + 1; }
        }
        foreach (var type in OutfitSlots)
        {
            var value = backpack.GetBackpackVanityItem(type);
            unchecked { h *= 1000003; h += value; }
        }
        // Clearing the sign bit keeps the key non-negative, so -1 only ever means no backpack.
        return h & long.MaxValue;
    }

    private static GearIDRange? GearAt(PlayerBackpack backpack, InventorySlot slot)
    {
        if (!backpack.TryGetBackpackItem(slot, out var item) || item == null) return null;
        // Prefers the item's own range and falls back to the range of the equippable instance. It
        // is null if neither has one.
        return item.GearIDRange ?? item.Instance?.TryCast<ItemEquippable>()?.GearIDRange;
    }

    private static void Open(LevelId level, ReplayHeader header)
    {
        // Finishes any open recording first, so only one file is written at a time.
        Close();
        // Nothing is recorded while a replay is waiting to be loaded.
        if (!Plugin.RecordingAllowed || Replayer.Pending != null) return;
        Directory.CreateDirectory(Plugin.ReplayFolder);
        Outcome = Outcome.Left;
        // The name is the local time to the second plus the level coordinate. CreateNew throws if
        // the file exists; HeaderTick's catch logs that.
        FilePath = Path.Combine(Plugin.ReplayFolder, $"{DateTime.Now:yyyyMMdd-HHmmss}_{level.Coordinate}.frpl");
        _stream = new FileStream(FilePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        _writer = ChunkLog.Create(_stream, ReplayHeader.FormatVersion);
        // The header is the first chunk, written before player recording starts.
        _writer.Append(ChunkType.Header, 0, 0, header.Encode());
        PlayerRecorder.Start(_writer);
    }

    internal static void StateChanged(eGameStateName from, eGameStateName to)
    {
        // The outcome is set whether or not a replay load is being timed.
        if (to == eGameStateName.ExpeditionSuccess) Outcome = Outcome.Success;
        else if (to == eGameStateName.ExpeditionFail) Outcome = Outcome.Failed;
        if (!Load.Loading) return;
        // Notes when the build started; entering the level produces the final report.
        if (to == eGameStateName.StopElevatorRide) Load.BuildStarted(LoadClock.Elapsed.TotalMilliseconds);
        else if (to == eGameStateName.InLevel) WriteLoad(Load.Entered(LoadClock.Elapsed.TotalMilliseconds));
    }

    // Starts the load clock when a replay becomes pending and reports when it stops being pending without the level being entered.
    internal static void WatchReplayLoad()
    {
        var pending = Replayer.Pending != null;
        // Acts only when the pending state changes, not on every call.
        if (pending != _pending)
        {
            _pending = pending;
            if (pending)
            {
                LoadClock.Restart();
                Load.Start();
            }
            else
            {
                // Reads the elapsed time before the clock is reset, because Failed needs it.
                WriteLoad(Load.Failed(LoadClock.Elapsed.TotalMilliseconds));
                LoadClock.Reset();
            }
        }
        // Polled on every call while loading, so a long load can report StillLoading more than
        // once.
        if (Load.Loading) WriteLoad(Load.Tick(LoadClock.Elapsed.TotalMilliseconds));
    }

    private static void WriteLoad(LoadReport? report)
    {
        if (report == null) return;
        var r = report.Value;
        // && binds tighter than ||. EnteredSlow is never logged, and Failed is logged only when
        // the build never started (BuildingAtMs below 0).
        if (r.Kind == LoadReportKind.EnteredSlow || r.Kind == LoadReportKind.Failed && r.BuildingAtMs >= 0) return;
        // For TotalMs 12000 and BuildingAtMs 3000, this reports 12 s in total, 3 s until the build
        // and 9 s building.
        var times = ForgeCore.Log.Num(r.TotalMs / 1000d) + " s since play was chosen, " + (r.BuildingAtMs < 0
            ? "the build never started"
            : ForgeCore.Log.Num(r.BuildingAtMs / 1000d) + " s until the build started, " + ForgeCore.Log.Num((r.TotalMs - r.BuildingAtMs) / 1000d) + " s building");
        var lead = r.Kind switch
        {
            LoadReportKind.StillLoading => "The replay level is still being built: ",
            LoadReportKind.EnteredSlow => "Loading the replay level was slow, the level was entered: ",
            _ => "Loading the replay level ended without the level being entered: ",
        };
        Plugin.Logger.Error(lead + times + ".");
    }

    internal static void LevelCleanup()
    {
        // Clearing the steps first stops a late HeaderTick from opening a file after cleanup.
        _header = null;
        Close();
    }

    private static void Close()
    {
        // Recording is stopped even when no file is open. Failures are logged so the file is still
        // disposed.
        try { PlayerRecorder.Stop(); }
        catch (Exception ex) { Plugin.Logger.Error($"Finishing the recording failed: {ex}"); }
        // The path is captured before the fields are cleared, because the worker needs it.
        var wrote = _stream != null;
        var path = FilePath;
        _stream?.Dispose();
        _stream = null;
        _writer = null;
        FilePath = null;
        // Pruning and reading happen only when a file was actually open.
        if (!wrote) return;

        // Keeps the folder under the size limit and reads the finished recording, off the main thread.
        var folder = Plugin.ReplayFolder;
        // A negative limit counts as 0. Megabytes become bytes, so 500 becomes 524288000.
        var limit = Math.Max(0, Plugin.DiskLimitMb.Value) * 1048576L;
        // Folder and limit are captured now, so later setting changes don't affect this run.
        Task.Run(() =>
        {
            try { ReplayLibrary.Prune(folder, limit); }
            catch (Exception ex) { Plugin.Logger.Error($"Removing old recordings failed: {ex.Message}"); }

            // Skipped if the file no longer exists at this point. The entry waits in the queue
            // until RaiseFinished drains it.
            try { if (path != null && File.Exists(path)) Closed.Enqueue(ReplayLibrary.One(path, false, false)); }
            catch (Exception ex) { Plugin.Logger.Error($"Reading the finished recording failed: {ex.Message}"); }
        });
    }

    /// Announces the recordings finished since the last call.
    internal static void RaiseFinished()
    {
        while (Closed.TryDequeue(out var entry)) ReplayEvents.Finished(ReplayEvents.Info(entry));
    }
}
