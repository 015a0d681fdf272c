/*
 * Plays back a recorded session inside a live level. Start checks the library entry and launches a
 * solo drop with the recording's level and seeds. Once the level is entered, Entered opens the
 * file into a Timeline and PlaybackClock and starts an Analysis on a background task. Tick waits
 * for that analysis, then swaps it in, seeks to the landing moment and takes over the enemies.
 * From then on Tick advances the clock and timeline each frame, while Late places puppets, pauses
 * the world and hides the observer's own body. Stop undoes every step on its own and clears the
 * shared static state.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Enemies;
using ForgeAudio;
using ForgeCore;
using Gear;
using GTFO.API;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LevelGeneration;
using Player;
using UnityEngine;

namespace ForgeReplay;

internal static class Replayer
{
	/// <summary>
	/// The open recording behind _timeline, kept until Stop disposes it.
	/// </summary>
	private static Stream? _stream;
	private static Timeline? _timeline;
	private static PlaybackClock? _clock;
	private static Analysis? _analysis;
	/// <summary>
	/// Slot of the followed player; Analysed sets it to the recorder's slot, raised to 0 when that
	/// is negative.
	/// </summary>
	private static int _follow;
	/// <summary>
	/// True from a successful Entered until Stop; most per-frame work is skipped while it is false.
	/// </summary>
	private static bool _active;
	/// <summary>
	/// Stop never clears this, so Late is registered once for all replays and simply returns while
	/// nothing is active.
	/// </summary>
	private static bool _lateRegistered;
	private static ReplayEntry? _pending;
	private static readonly WorldStateSetter Setter = new();
	/// <summary>
	/// Non-null while the background analysis has not been adopted; Tick, Late and SkipPreparing
	/// all hold back until it is null.
	/// </summary>
	private static Task<Analysis>? _analysing;
	private static CancellationTokenSource? _cancelAnalysis;
	/// <summary>
	/// Cache of enemy classes by data id; Kind fills it only when a class could be read.
	/// </summary>
	private static readonly Dictionary<ulong, (bool Notable, bool Boss, bool Big)> NotableEnemies = new();

    /// <summary>
    /// Renderers this code turned off, so that Restore turns back on exactly those and no others.
    /// </summary>
    private sealed class HiddenRenderers
    {
        private readonly List<Renderer> _list = [];
        /// <summary>
        /// Keyed by native pointer, so a renderer reached twice through different wrappers is
        /// listed once.
        /// </summary>
        private readonly HashSet<IntPtr> _pointers = [];

        internal void Hide(Il2CppArrayBase<Renderer> renderers)
        {
            // Renderers that are already off are skipped, so Restore does not turn on what the
            // game had hidden itself.
            foreach (var renderer in renderers) if (renderer != null && renderer.enabled) Hide(renderer);
        }

        internal void Hide(Renderer renderer)
        {
            renderer.enabled = false;
            if (_pointers.Add(renderer.Pointer)) _list.Add(renderer);
        }

        internal void Restore()
        {
            // Unity's null check also catches renderers destroyed since they were hidden; those
            // are passed over.
            foreach (var renderer in _list) if (renderer != null) renderer.enabled = true;
            _list.Clear();
            _pointers.Clear();
        }
    }

	/// <summary>
	/// Setting this also switches Puppets.Playback, so puppet playback follows whether a replay is
	/// queued or running.
	/// </summary>
	internal static ReplayEntry? Pending
	{
		get => _pending;
		private set
		{
			_pending = value;
			Puppets.Playback = value != null;
		}
	}
	internal static bool Active => _active;
	internal static PlaybackClock? Clock => _clock;
	internal static Timeline? Track => _timeline;
	internal static Analysis? Report => _analysis;
	internal static int Follow { get => _follow; set => _follow = value; }
	/// <summary>
	/// -1 while nothing is pending or the entry has no header.
	/// </summary>
	internal static int RecorderSlot => Pending?.Header?.RecorderSlot ?? -1;
	// What shows when a replay could not start: a refusal or a conversion.
	internal static ForgeUI.UIText? Failure { get; private set; }

	/// <summary>
	/// True while a drop is under way but playback has not begun; Start ignores calls in this
	/// window.
	/// </summary>
	internal static bool Starting =>
		!_active && SoloDrop.State is SoloDropState.Preparing or SoloDropState.Quitting or SoloDropState.MovingOn or SoloDropState.Rebuilding or SoloDropState.Walking;

	/// <summary>
	/// Hands the failure out once and clears it, so the same note is not shown twice.
	/// </summary>
	internal static ForgeUI.UIText? TakeFailure()
	{
		var note = Failure;
		Failure = null;
		return note;
	}

	private static void Fail(string why, ForgeUI.UIText? say = null)
	{
		// Without specific text the generic failure key is shown; the reason always goes to the
		// log.
		Failure = say ?? ForgeUI.UIText.Key("play.failed");
		Plugin.Logger.Error("The replay did not start: " + why);
	}

	internal static void Start(string path)
	{
		if (Starting) return;
		var entry = ReplayLibrary.Find(Plugin.ReplayFolder!, path);
		if (entry is null)
		{
			Fail("the recording " + Path.GetFileName(path) + " is not in the replay folder.");
			return;
		}
		// No header means the file is not yet playable; a conversion in progress or a conversion
		// error is shown instead of a refusal.
		if (entry.Header is null)
		{
			// A file of another format is converted first and can be played afterwards.
			if (entry.Converting) Failure = ForgeUI.UIText.Key("short.converting");
			else if (entry.ConversionError is { } failed) Failure = ForgeUI.UIText.Key("refuse.conversionfailed", failed);
			else Fail(entry.Refusal ?? "the recording cannot be read.");
			return;
		}
		var header = entry.Header;
		if (RundownNames.Refusal(entry) is { } refusal)
		{
			Fail("the recording's level is not installed: " + entry.Level, ForgeUI.UIText.Plain(refusal));
			return;
		}

		// Pending is set before the drop so Entered finds it once the level loads; it is cleared
		// again if the drop cannot start.
		Pending = entry;
		try
		{
			SoloDrop.Start(new LevelId(header.RundownId, header.Tier, (byte)header.Index),
				new LevelSeeds(header.BuildSeed, header.HostIdSeed, header.SessionSeed));
		}
		catch (Exception exception)
		{
			Pending = null;
			Fail(exception.Message);
		}
	}

	/// <summary>
	/// Called when the level has been entered; does nothing without a pending entry or when a
	/// replay is already active.
	/// </summary>
	internal static void Entered()
	{
		if (Pending is null || _active) return;
		try
		{
			// The sharing flags let the file stay open while other code writes to, renames or
			// deletes it.
			_stream = new FileStream(Pending.Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
			_timeline = new Timeline(ChunkLog.Open(_stream, ReplayHeader.FormatVersion));
			_clock = new PlaybackClock(_timeline.DurationMs);
			// The analysis reads the whole file on a ThreadPool thread; stopping the
			// replay cancels it.
			_cancelAnalysis = new CancellationTokenSource();
			// The analysis opens its own stream, so it never moves the read position under
			// _timeline.
			_analysing = Analyse(Pending.Path, Pending.Header!, _cancelAnalysis.Token);
			if (!_lateRegistered)
			{
				_lateRegistered = true;
				Frame.OnLateUpdate("EvtaNix.ForgeReplay", Late);
			}
			_active = true;
			PlaybackHooks.Begin();
			// Preparation begins in the elevator phase, timed from now.
			_preparing = true;
			_leftElevator = false;
			_prepareFrom = Frame.UnscaledTime;
		}
		catch (Exception exception)
		{
			Fail("the recording could not be opened: " + exception.Message);
			// Stop clears Pending, so a later Entered call finds nothing to open.
			Stop();
			ReplayScreen.Exit();
		}
	}

	// The enemy data is read on the main thread; the recording itself is read
	// apart from it, every record decoded once.
	internal static Task<Analysis> Analyse(string path, ReplayHeader header, CancellationToken cancel = default)
	{
		var notable = new Dictionary<ulong, bool>();
		var hearing = new Dictionary<ulong, Hearing?>();
		foreach (var block in GameData.EnemyDataBlock.GetAllBlocks())
		{
			notable[block.persistentID] = Notable(block.persistentID);
			hearing[block.persistentID] = ReplayScreen.HearingOf(block.persistentID);
		}
		// Whether the recorder hosted, passed on to the analysis as its exactness flag.
		var exact = header.RecorderIsHost;
		var recorder = header.RecorderSlot;
		var damage = DamageTables();
		return Task.Run(() =>
		{
			using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
			return Analysis.Run(new Timeline(ChunkLog.Open(stream, ReplayHeader.FormatVersion)), exact, recorder,
				id => notable.TryGetValue(id, out var kind) && kind,
				id => hearing.TryGetValue(id, out var heard) ? heard : null, damage, header.Players, cancel);
		}, cancel);
	}

	// The game's damage model, read once from its own tables.
	private static DamageData DamageTables()
	{
		var guns = new Dictionary<ulong, GunDamage>();
		foreach (var block in GameData.ArchetypeDataBlock.GetAllBlocks())
			guns[block.persistentID] = new GunDamage(block.Damage, block.DamageFalloff.x, block.DamageFalloff.y,
				block.PrecisionDamageMulti, (int)block.DamageBoosterEffect, block.PiercingBullets,
				block.Sentry_LongRangeThreshold, block.Sentry_ShortRangeThreshold);
		var sentries = new Dictionary<ulong, ulong>();
		foreach (var block in GameData.ArchetypeDataBlock.GetAllBlocks())
			if (block.DamageBoosterEffect == AgentModifier.SentryGun)
				sentries[(block.ShotgunBulletCount > 0 ? 13UL : block.FireMode == eWeaponFireMode.Auto ? 11UL : block.FireMode == eWeaponFireMode.Burst ? 12UL : 10UL)] = block.persistentID;
		var enemies = new Dictionary<ulong, EnemyLimbs>();
		foreach (var block in GameData.EnemyDataBlock.GetAllBlocks())
		{
			var balancing = GameData.EnemyBalancingDataBlock.GetBlock(block.BalancingDataId);
			// Enemies without a balancing block get no entry, so their limb lookup returns null.
			if (balancing is not null) enemies[block.persistentID] = new EnemyLimbs(balancing.Health.WeakspotDamageMulti,
				balancing.Health.ArmorDamageMulti, balancing.AllowDamgeBonusFromBehind);
		}
		var swings = new Dictionary<uint, SwingDamage>();
		// Categories whose melee archetype or animation set is missing are skipped and have no
		// swing data.
		foreach (var category in GameData.GearCategoryDataBlock.GetAllBlocks())
		{
			var melee = GameData.MeleeArchetypeDataBlock.GetBlock(category.MeleeArchetype);
			if (melee is null) continue;
			var animation = GameData.MeleeAnimationSetDataBlock.GetBlock(melee.MeleeAnimationSet);
			if (animation is null) continue;
			// The reach is the camera's damage ray plus the attack sphere.
			swings[category.persistentID] = new SwingDamage(melee.LightAttackDamage, melee.ChargedAttackDamage,
				melee.LightPrecisionMulti, melee.ChargedPrecisionMulti, melee.LightBackstabberMulti, melee.ChargedBackstabberMulti,
				melee.LightSleeperMulti, melee.ChargedSleeperMulti, animation.MaxDamageChargeTime,
				melee.CameraDamageRayLength + melee.AttackSphereRadius, melee.CanHitMultipleEnemies,
				animation.FPAttackMissRight.DamageStartTime, animation.FPAttackMissRight.DamageEndTime,
				animation.FPAttackChargeUpReleaseRight.DamageStartTime, animation.FPAttackChargeUpReleaseRight.DamageEndTime);
		}
		var boosters = new Dictionary<uint, int>();
		foreach (var block in GameData.BoosterImplantEffectDataBlock.GetAllBlocks())
			boosters[block.persistentID] = (int)block.Effect;
		return new DamageData(id => guns.TryGetValue(id, out var gun) ? gun : null, id => enemies.TryGetValue(id, out var limbs) ? limbs : null,
			id => swings.TryGetValue(id, out var swing) ? swing : null, id => boosters.TryGetValue(id, out var booster) ? booster : null,
			mode => sentries.TryGetValue(mode, out var sentry) ? sentry : null);
	}

	// Finished and swapped in on the main thread, between two replay ticks.
	private static bool Analysed()
	{
		if (_analysing is null) return true;
		if (!_analysing.IsCompleted) return false;
		var task = _analysing;
		_analysing = null;
		try
		{
			_analysis = task.Result;
			var adopted = _analysis.Source;
			if (adopted is not null) _timeline!.AdoptLasting(adopted);
			var header = Pending!.Header!;
			WarnContent(header);
			_follow = Math.Max(0, header.RecorderSlot);
			// Timeline and clock both start at the landing moment, and Jump never goes back before
			// it.
			_startMs = LandedAt(_timeline!, _follow);
			_timeline!.Seek(_startMs);
			_clock!.Seek(_startMs);
			// The replay owns the enemies from here on: the game's own are disabled.
			var game = new List<EnemyAgent>();
			foreach (var enemy in ForgeCore.Enemies.Live)
				if (enemy != null) game.Add(enemy);
			foreach (var enemy in game)
			{
				// Each enemy has its own try, so one that cannot be disabled does not stop the
				// rest.
				try { enemy.Disable(); }
				catch (Exception exception) { Plugin.Logger.ErrorOnce("A game-spawned enemy could not be disabled: " + exception.Message); }
			}
			Setter.Reset();
			EventPresenter.Reset();
			EventPresenter.Setter = Setter;
			GameVoices.Begin();
			EnvironmentView.Begin();
			EventPresenter.Jumped(_timeline.State);
			Observer.Enter();
			// The preparation is timed from here.
			_prepareFrom = Frame.UnscaledTime;
			return true;
		}
		catch (Exception exception)
		{
			Fail("the replay could not be opened: " + exception);
			Stop();
			ReplayScreen.Exit();
			return false;
		}
	}

	/// <summary>Notes the content packages of the recording that are missing or
	/// changed here.</summary>
	private static void WarnContent(ReplayHeader header)
	{
		var difference = ContentDifference.Of(header.Content, Session.ContentHere());
		foreach (var file in difference.Missing)
			Skipped.Note("a content package of the recording is not installed; what it adds shows in the vanilla look", file);
		foreach (var file in difference.Changed)
			Skipped.Note("a content package has other files than when recorded; what it adds may look different", file);
	}

	// The moment the followed player left the elevator, looked for within the
	// first MaxRideMs; 0 when it is not found.
	private static uint LandedAt(Timeline timeline, int slot)
	{
		timeline.Seek(0);
		for (uint ms = 0; ms <= MaxRideMs && ms < timeline.DurationMs; ms += 100)
		{
			// No event callback, so nothing is presented while searching.
			timeline.Advance(ms, null);
			var status = timeline.State.PlayerStatus[slot & 3];
			if (status is null) continue;
			var reader = new PayloadReader(status);
			// The first value of the status is skipped; the second is the locomotion state.
			_ = reader.U();
			if ((PlayerStateValue)reader.U() != PlayerStateValue.InsideElevator) return ms;
		}
		return 0;
	}

	private const uint MaxRideMs = 30_000;
	private const float MaxElevatorSeconds = 60, MaxPrepareSeconds = 30;

	internal static bool Preparing => _preparing;

	private static bool _preparing, _leftElevator;
	private static float _prepareFrom;
	private static uint _startMs;
	private static HashSet<uint>? _scouts;

	/// <summary>
	/// Two phases: wait until the observer leaves the elevator, at most 60 s, then until the
	/// followed player's gear is on, at most 30 s; either timeout logs and goes on. The clock
	/// starts playing only at the end of the second phase.
	/// </summary>
	private static void Prepare()
	{
		var since = Frame.UnscaledTime - _prepareFrom;
		if (!_leftElevator)
		{
			var player = Players.Local;
			var locomotion = player == null ? null : player.Locomotion;
			// Without a body it counts as in the elevator, so that a timed-out ride
			// lets go the same way.
			var inside = locomotion == null || locomotion.m_currentStateEnum == PlayerLocomotion.PLOC_State.InsideElevatorRide;
			if (inside && since < MaxElevatorSeconds) return;
			if (inside) Plugin.Logger.Error($"The observer was still in the elevator after {MaxElevatorSeconds} s; the replay goes on.");
			// The gear phase gets its own 30 s, counted from leaving the elevator.
			_prepareFrom = Frame.UnscaledTime;
			LeaveElevator();
			return;
		}
		var geared = FirstPerson.GearOn;
		if (!geared && since < MaxPrepareSeconds) return;
		if (!geared) Plugin.Logger.Error("The replay started before the followed player's gear was on the observer.");
		_preparing = false;
		_clock!.Play();
	}

	/// <summary>How far the preparation is: whether the observer has left the
	/// elevator, how many of the recording's players have a body, how much of
	/// the gear is done, the time spent and the time allowed.</summary>
	internal static (bool Lifted, int Ready, int Total, int GearDone, float Elapsed, float Cutoff) PrepareProgress()
	{
		// Counts recorded players whose puppet body exists; Cutoff follows the phase, 60 s in the
		// elevator and 30 s afterwards.
		var bodies = 0;
		var total = Pending?.Header?.Players.Count ?? 0;
		if (Pending?.Header is { } header)
			foreach (var entry in header.Players)
				if (Puppeteer.BodyOf(entry.Slot) != null) bodies++;
		return (_leftElevator, bodies, total, FirstPerson.GearDone, Frame.UnscaledTime - _prepareFrom, _leftElevator ? MaxPrepareSeconds : MaxElevatorSeconds);
	}

	internal static void SkipPreparing()
	{
		// Refused while the analysis is pending, since the clock has not yet been moved to the
		// start point.
		if (!_preparing || _analysing != null) return;
		if (!_leftElevator) LeaveElevator();
		_preparing = false;
		_clock!.Play();
	}

	/// <summary>
	/// The flag is set before the call, so a failed exit is logged once and the gear phase still
	/// begins.
	/// </summary>
	private static void LeaveElevator()
	{
		_leftElevator = true;
		try { ElevatorRide.DropinElevatorExit(); }
		catch (Exception exception) { Plugin.Logger.Error("The elevator could not be sent away: " + exception.Message); }
	}

	private static bool Notable(ulong dataId) => Kind(dataId).Notable;
	internal static bool Boss(ulong dataId) => Kind(dataId).Boss;
	internal static bool Big(ulong dataId) => Kind(dataId).Big;

	/// <summary>
	/// Reads an enemy's class from its data and population blocks; a missing block or a failure
	/// returns all false and is not cached, so the next call tries again.
	/// </summary>
	private static (bool Notable, bool Boss, bool Big) Kind(ulong dataId)
	{
		if (NotableEnemies.TryGetValue(dataId, out var cached)) return cached;
		try
		{
			// The scouts of every population, collected once.
			if (_scouts is null)
			{
				_scouts = new HashSet<uint>();
				foreach (var population in GameData.EnemyPopulationDataBlock.GetAllBlocks())
					foreach (var role in population.RoleDatas)
						if (role.Role == GameData.eEnemyRole.Scout) _scouts.Add(role.Enemy);
			}
			var data = GameData.EnemyDataBlock.GetBlock((uint)dataId);
			if (data == null) return default;
			// An enemy without balancing data counts as 0 health.
			var health = GameData.EnemyBalancingDataBlock.GetBlock(data.BalancingDataId)?.Health?.HealthMax ?? 0;
			var type = (int)data.EnemyType;
			return NotableEnemies[dataId] = (ReplayFeed.NotableKill(_scouts.Contains((uint)dataId), type, health),
				ReplayFeed.Boss(type, health), ReplayFeed.Big(type));
		}
		catch (Exception exception)
		{
			Plugin.Logger.ErrorOnce("An enemy's class could not be read: " + exception.Message);
			return default;
		}
	}

    /// <summary>
    /// Each step has its own try, so one failure does not leave the rest undone; Freeze(false)
    /// comes first to give back the time scale and sound. The finally clears every field even if
    /// cancelling or disposing throws.
    /// </summary>
    internal static void Stop()
    {
        _preparing = false;
        foreach (var step in new System.Action[]
        {
            () => Freeze(false), FirstPerson.Forget, RestoreFirstPerson, Puppeteer.ReportUnshown,
            Skipped.End, Carried.Clear, Recorded.Clear, Puppeteer.Clear, Observer.Exit, ReplayAssist.Reset,
            GameVoices.End, () => AudioKit.SilenceGame(false), EventPresenter.Reset, Setter.Reset,
            Listening.Reset,
        })
            try { step(); }
            catch (Exception exception) { Plugin.Logger.ErrorOnce("A step of ending the replay failed: " + exception.Message); }
        try
        {
            _cancelAnalysis?.Cancel();
            _stream?.Dispose();
        }
        finally
        {
            _cancelAnalysis = null;
            _stream = null;
            _timeline = null;
            _clock = null;
            _analysis = null;
            _analysing = null;
            Pending = null;
            _active = false;
        }
    }
    /// <summary>
    /// Called every frame; also reports a drop that failed before the level loaded.
    /// </summary>
    internal static void Tick()
	{
		// A drop that failed before the level was entered.
		if (Pending is not null && !_active && SoloDrop.State == SoloDropState.Failed)
		{
			Pending = null;
			Fail(SoloDrop.Failure);
		}
		// Nothing moves until the analysis has been adopted.
		if (!_active || _timeline is null || _clock is null || !Analysed()) return;
		if (_preparing) Prepare();
		// Unscaled time, so the replay keeps running while Freeze holds Time.timeScale at 0.
		_clock.Advance(Frame.UnscaledDeltaTime);
		_timeline.Advance(_clock.PositionMs, OnEvent);
		EventPresenter.Flush();
		Setter.WakeDoors();
		ShownPoses.Frame(_clock.PositionMs);
        Terminals.Frame(_clock.PositionMs);
        Flights.Frame(_clock.PositionMs);
	}

	/// <summary>
	/// Targets before the landing moment are raised to it; with a start at 4200 ms, Jump(0) goes to
	/// 4200. Particle effects are cleared once the jump has settled.
	/// </summary>
	internal static void Jump(uint ms)
	{
		_clock!.Seek(Math.Max(ms, _startMs));
		_timeline!.Seek(_clock.PositionMs);
		EventPresenter.Jumped(_timeline.State);
		Puppeteer.Jumped();
		ReplayCamera.Snap();
		_clearEffects = true;
		_jumpedAt = Frame.UnscaledTime;
	}

	/// <summary>True while the game's main menu layer is visible.</summary>
	internal static bool GameMenuOpen()
	{
		var menu = GuiManager.MainMenuLayer;
		return menu != null && menu.IsVisible();
	}

	private static float _scaleBefore = 1;
	private static bool _frozen;

	/// <summary>Stops the world while the replay holds still: the time scale and the
	/// game's sound go with it.</summary>
	private static void Freeze(bool frozen)
	{
		if (frozen == _frozen) return;
		_frozen = frozen;
		try
		{
			if (frozen)
			{
				_scaleBefore = Time.timeScale > 0 ? Time.timeScale : 1;
				Time.timeScale = 0;
				AkSoundEngine.Suspend(true);
			}
			else
			{
				Time.timeScale = _scaleBefore;
				AkSoundEngine.WakeupFromSuspend();
			}
		}
		catch (Exception exception) { Plugin.Logger.ErrorOnce($"The world could not be {(frozen ? "frozen for the pause" : "let go after the pause")}: {exception.Message}"); }
	}

	private const float SettleSeconds = 0.15f;
	private static bool _clearEffects;
	private static float _jumpedAt;
	private static float _nextSweep, _nextBody, _nextHeld, _nextWield, _heldHotUntil;
	private static readonly HiddenRenderers HiddenBody = new(), HiddenHeld = new();
	/// <summary>
	/// -2 matches neither a slot nor the -1 used without an inventory, so the first check always
	/// counts as a change.
	/// </summary>
	private static int _wielded = -2;

	/// <summary>Clears the particle systems that kept playing across a jump, so that
	/// effects of the moment left do not linger.</summary>
	private static void ClearEffects()
	{
		// Held until the jump has settled.
		if (!_clearEffects || Frame.UnscaledTime - _jumpedAt < SettleSeconds) return;
		_clearEffects = false;
		try
		{
			foreach (var system in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
				if (system != null && system.isPlaying) system.Clear(false);
		}
		catch (Exception exception) { Plugin.Logger.ErrorOnce("The effects of the moment left could not be cleared after a jump: " + exception.Message); }
	}

	/// <summary>
	/// An EnemyGone payload holds an id and a flag, where 1 counts as true; each record then goes
	/// to the presenter and to first person.
	/// </summary>
	private static void OnEvent(Record record)
	{
		if (record.EventType == EventKind.EnemyGone)
		{
			var reader = new PayloadReader(record.Payload);
			Puppeteer.EnemyEnded((int)reader.U(), reader.U() == 1);
		}
		EventPresenter.Present(record, _timeline!.State, _clock!.Speed);
		FirstPerson.Event(record, _follow);
	}

	// Late in the frame, after the engine's own behaviours: the puppets are placed now.
	private static void Late()
	{
		if (!_active || _timeline is null || _clock is null || _analysing != null) return;
		try
		{
			var delta = Frame.UnscaledDeltaTime;
			AudioKit.SilenceGame(_clock.Playing && PlaybackClock.Tier(_clock.Speed) == SoundTier.Mute);
			Freeze(!_clock.Playing && !_preparing && !GameMenuOpen() && !FirstPerson.Settling);
			ClearEffects();
			var inFirstPerson = FirstPerson.Active;
			if (!inFirstPerson) FirstPerson.Reset();
			HideObserver(inFirstPerson);
			if (_preparing && !_leftElevator) return;
			Recorded.Read(_clock.PositionMs, Pending!.Header!.Players);
			if (_preparing | inFirstPerson) FirstPerson.Keep(_timeline.State, _follow, Pending.Header.Players);
			var view = ReplayCamera.Mode == ViewMode.Eye ? (Vector3?)ReplayCamera.Shown : null;
			Puppeteer.Sync(_timeline.State, _clock.PositionMs, _follow, ReplayCamera.Mode == ViewMode.Eye || FirstPerson.Active, view,
				_clock.Playing ? _clock.Speed : 0f, delta, Pending.Header.Players);
			Carried.Frame(_timeline.State);
			// The observer sweep runs at most once a second.
			if (Frame.UnscaledTime >= _nextSweep) { _nextSweep = Frame.UnscaledTime + 1; Observer.Sweep(); }
			ReplayAssist.Frame(_follow, ReplayCamera.Mode == ViewMode.Eye || FirstPerson.Active);
			Listening.Frame();
		}
		catch (Exception exception) { Plugin.Logger.ErrorOnce("Placing the replay puppets failed: " + exception); }
	}

	// Keeps the observer's own body and held item hidden; looked at again more often
	// right after the wielded slot changed.
	private static void HideObserver(bool eyes)
	{
		var player = Players.Local;
		if (player == null || player.FPItemHolder is not { } holder || holder == null) return;
		var now = Frame.UnscaledTime;
		var hold = holder.transform;
		if (now >= _nextWield)
		{
			_nextWield = now + 0.2f;
			var inventory = player.Inventory;
			var wielded = inventory == null ? -1 : (int)inventory.WieldedSlot;
			if (wielded != _wielded) { _wielded = wielded; _heldHotUntil = now + 1f; _nextHeld = 0; _nextBody = 0; }
		}
		if (now >= _nextBody)
		{
			_nextBody = now + 5;
			foreach (var renderer in player.GetComponentsInChildren<Renderer>(false))
				if (renderer != null && renderer.enabled && !renderer.transform.IsChildOf(hold)) HiddenBody.Hide(renderer);
			// The character rig under the root's FlatTransform is hidden as well.
			var flat = hold.root.Find("FlatTransform");
			if (flat != null)
				for (var index = 0; index < flat.childCount; index++)
				{
					var child = flat.GetChild(index);
					if (child.name.StartsWith("PlayerCharacter_rig", StringComparison.Ordinal)) HiddenBody.Hide(child.GetComponentsInChildren<Renderer>(false));
				}
		}
		// With the followed player's gear in the first-person view nothing of our
		// own is hidden.
		if (eyes && FirstPerson.HoldsRecorded(player.Inventory)) { HiddenHeld.Restore(); return; }
		if (now < _nextHeld) return;
		// HiddenHeld is turned back on while the followed player's gear is held, and hidden again
		// on a later check once it is not.
		_nextHeld = now + (eyes && now < _heldHotUntil ? 0.1f : 1f);
		HiddenHeld.Hide(holder.GetComponentsInChildren<Renderer>(false));
	}

	private static void RestoreFirstPerson()
	{
		HiddenBody.Restore();
		HiddenHeld.Restore();
	}
}

internal static class Version
{
	internal static long Revision => CellBuildData.GetRevision();
}

/// The game's locomotion state the player status carries (PlayerLocomotion.PLOC_State).
internal enum PlayerStateValue
{
	/// <summary>
	/// LandedAt compares the status's locomotion value against this; any other value counts as out
	/// of the elevator.
	/// </summary>
	InsideElevator = 15,
}
