using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using ForgeCore;
using ForgeUI;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace ForgeReplay;

/// <summary>The replay as a screen: a view and a camera, nothing that plays the game.</summary>
internal static partial class ReplayScreen
{
    /// <summary>True once the detection data could not be wholly read.</summary>
    private static bool _hearingFailed;

    /// <summary>Where the replayed player's eyes point; a dot without a ring.</summary>
    private static CrosshairAttachment? _aim;

    /// <summary>The hide key last frame: hiding is where it is pressed once, not while it is held.</summary>
    private static bool _hideWasDown;

    private static HudElement? _hud;
    private static HudCanvas? _canvas;
    private static HudTimeline? _bar;
    private static GameHudHide? _hide;
    private static bool _onHudBefore;
    private static HintRow? _hints;

    /// <summary>Whether the game menu is open this frame or was open last frame; an Esc then is the menu's.</summary>
    private static bool _menuEsc;

    /// <summary>Whether it was open last frame; an opening edge reads as an Esc the player did not give.</summary>
    private static bool _wasCovered;

    /// <summary>Whether the pointer is over a replay panel, and not only over the screen's own area.</summary>
    internal static bool PointerOnHud { get; private set; }

    /// <summary>Whether the pointer is over the game's HUD or the replay's own.</summary>
    internal static bool PointerNearHud => PointerOnHud || _onHudBefore;

    /// <summary>The wheel was used over a panel this frame; the action that used it asks before drawing a line or a ping.</summary>
    internal static bool WheelTaken { get; private set; }

    private static bool _overMore;

    /// <summary>True while the pointer is over the keys control.</summary>
    private static bool _overKeys;

    private static bool _overPanel;

    /// <summary>Below the screen's own canvas.</summary>
    private static HudCanvas? _world;

    /// <summary>Over the rest.</summary>
    private static HudCanvas? _over;

    /// <summary>True while the replay screen is on.</summary>
    private static bool _on;

    /// <summary>Whether the chat panel is drawn.</summary>
    private static bool _showLog;

    /// <summary>Whether the statistics panel is drawn.</summary>
    private static bool _showStats;

    /// <summary>Whether the highlight panel is drawn.</summary>
    private static bool _showHighlights;

    /// <summary>Whether the event panel is drawn.</summary>
    private static bool _showEvents;

    /// <summary>Brings the statistics up to the playing moment; null while none is loaded.</summary>
    private static StatsClock? _statsClock;

    /// <summary>True while the statistics changed and are not yet redrawn.</summary>
    private static bool _statsDirty;

    /// <summary>The next retry's own clock time.</summary>
    private static float _statsNext;

    /// <summary>Whether the opening info is drawn: the timeline's info key asks for it.</summary>
    private static bool _board, _showMenu, _pinKeys;

    /// <summary>Whether the player hid the replay screen; the hide key toggles it.</summary>
    private static bool _hidden;

    /// <summary>Whether the replay screen is painted away for the current recording.</summary>
    private static bool Hidden => _hidden || ReplayCamera.Flying;

    /// <summary>The speed before idle stretches were sped up; 0 while they are not.</summary>
    private static float _paceFrom;

    private static int _scroll;
    private static int _skippedTold;
    private static long _skippedNext;

    private static bool _hintUi, _hintSet;

    private const float PickReach = 48f;

    /// <summary>How long a marker pops before it is drawn no more.</summary>
    private const float PopSeconds = 1f;

    /// <summary>How far the marker pops up when it appears; it settles as it fades.</summary>
    private const float PopRise = 0.6f;

    internal static int PopsMade;

    /// <summary>Most markers kept; a stampede is dozens of enemies dying at once.</summary>
    private const int PopsMost = 48;

    private static uint _lastSwitchMs;

    private const uint PingMs = 6000;
    private const uint GameLineMs = 6000;

    /// <summary>The report the timeline's marks were made from.</summary>
    private static Analysis? _marked;

    /// <summary>The read-back header of the recording playing now; what is drawn names the level, not the file's timestamp.</summary>
    private static ReplayHeader? _header;

    private static Analysis? _rosterOf;
    private static byte[]? _reactorPayload;

    private const int TerminalRows = 14;
    private const float TerminalMax = 860f;
    private const float TerminalMin = 480f;
    private const float TerminalRow = 26f;
    private static (List<TerminalText>, ulong, int, float) _terminalBuilt;
    private static float _terminalColumn;

    private const float CardWide = 640f;
    private const float CardMost = 214f;
    private const float CardNarrow = 400f;
    private const float CardShort = 66f;
    private const float CardEmpty = 34f;
    private const float CardGap = 6f;
    private const float BlockGap = 8f;
    private const float BlockPx = 15f;
    private const float HeadRow = 44f;
    private const float Row = 34f;
    private const float Cut = 10f;
    private const float PlateAlpha = 1f;
    private const float PanelTitle = 50f;
    private const float PanelFoot = 12f;
    private const float ListLine = 28f;
    private const float ListMaxWidth = 900f;
    private const float ListMaxHeight = 800f;
    private const float ListMinWidth = 460f;
    private const float PopupMax = 860f;
    private const float StatsLegend = 36f;
    private const float Info = 26f;
    private const uint ChatMs = 8000;
    private const int ChatLines = 4;

    /// <summary>How long Esc is held to leave the replay.</summary>
    private const float ExitSeconds = 1f;

    /// <summary>Esc released before this closes the top thing.</summary>
    private const float TapSeconds = 0.35f;

    private static float _missionFull;
    private static float _menuRight;
    private static HudBox _missionBox;
    private static bool _cardsOpen;

    private const float MenuMinWidth = 300f;
    private const float MenuRow = 40f;
    private const float MenuText = 44f;
    private const int MenuRows = 4;
    private const float MenuHeight = 176f;

    private static bool _keysShown;

    private const int ScanBarsShown = 3;

    private static float _statsWidth;
    private static StatsPage _page;

    /// <summary>The stats pages, in the order of their buttons (PageKeys).</summary>
    internal enum StatsPage { Team, Rating, Weapons, Enemies, Resources, Level }

    /// <summary>The side panels.</summary>
    internal enum Tab { Events, Highlights, Chat, Stats }

    /// <summary>The extra gap after the Auto camera button.</summary>
    private const float CameraStep = 12f;

    private const float LevelWidth = 900f;
    private const float RatingPad = 18f;
    private const float RatingGap = 14f;
    private const float RatingCardHeight = 150f;
    private const float RatingLabel = 34f;
    private const float RatingSide = 150f;
    private const float RatingRadiusMax = 230f;
    private const float RatingRadiusMin = 70f;
    private const float RatingWideMin = 120f;
    private const float CardRadarRadius = 48f;
    private const float SelectedLine = 3.6f;
    private const float OtherLine = 1.4f;
    private const float TipPx = 16f;
    private const float TipPad = 12f;
    private const float TipHeight = 30f;

    private const float TagHeight = 2.0f;

    /// <summary>A player slot's colour.</summary>
    internal static Color SlotColour(int slot) => UIKit.PlayerColour(slot);

    /// <summary>A player slot's name colour, or the given one when the slot has none.</summary>
    private static Color NameColour(int slot, Color otherwise) =>
        slot >= 0 && slot < 4 && NameColours[slot] is Color colour ? colour : otherwise;

    /// <summary>Builds the screen, the timeline and the eyes once, hidden until a replay plays.</summary>
    internal static void Load(UIKitMod ui)
    {
        _ui = ui;
        ReplayKeys.Load(ui);
        _hud = ui.AddHud("Screen", new HudSlot(HudRegion.FullScreen, 0, 0f, 0f, 0, 0f), hud =>
        {
            hud.Effects = false;
            // The three canvases differ in their fifth argument, which orders them: world below,
            // the screen's own canvas, then over on top.
            _world = new HudCanvas(hud, -100, -50, -5, -20, -3000, false);
            _canvas = new HudCanvas(hud, -800, -50, -5, -20, 0, true);
            _over = new HudCanvas(hud, -800, -50, -5, -20, 3000, true);
            _hints = new HintRow(hud);
        });
        // The screen stays hidden until On shows it.
        if (_hud is not null) _hud.Visible = false;

        _bar = ui.AddTimeline("Timeline");
        if (_bar is not null)
        {
            _bar.Seek = Replayer.Jump;
            _bar.SeekMark = JumpToEvent;
            _bar.PlayPause = () => Replayer.Clock?.Toggle();
            _bar.Step = Step;
            _bar.SpeedChosen = Speed;
            _bar.Skip = ms =>
            {
                PlaybackClock? clock = Replayer.Clock;
                if (clock is not null)
                    Replayer.Jump((uint)System.Math.Clamp(clock.PositionMs + ms, 0L, (long)clock.DurationMs));
            };
            _bar.JumpMark = direction =>
            {
                Analysis? report = Replayer.Report;
                PlaybackClock? clock = Replayer.Clock;
                if (report is not null && clock is not null)
                    JumpMark(report, clock.PositionMs, next: direction > 0);
            };
        }

        _hide = ui.HideGameHud("Replay", GameHudPart.All);
        _aim = ui.AddCrosshairAttachment("Eyes");
        if (_aim is not null)
        {
            _aim.Dot = true;
            _aim.Ring = false;
            _aim.Radius = 10f;
            _aim.TickLength = 6f;
            _aim.HideWhileAiming = true;
        }
    }

    /// <summary>How far an enemy type hears, by its EnemyDataBlock id; null when its detection data is unavailable.</summary>
    internal static Hearing? HearingOf(ulong enemyDataId)
    {
        // A null result is cached as well. A type whose data could not be read is not tried again,
        // and its failure is logged at most once.
        if (Hearings.TryGetValue(enemyDataId, out Hearing? known))
            return known;
        Hearing? hearing = null;
        try
        {
            GameData.EnemyDataBlock? enemy = GameData.EnemyDataBlock.GetBlock((uint)enemyDataId);
            GameData.EnemyDetectionDataBlock? detection =
                enemy is null ? null : GameData.EnemyDetectionDataBlock.GetBlock(enemy.DetectionDataId);
            if (detection is not null)
                hearing = new Hearing(detection.movementDetectionDistance, detection.weaponDetectionDistanceMax);
            else
                Once("The detection data of enemy data block " + enemyDataId + " is not loaded; its wake-ups are explained by recorded noises only.");
        }
        catch (System.Exception e)
        {
            Once("Reading the detection data of enemy data block " + enemyDataId + " failed: " + e.Message);
        }
        Hearings[enemyDataId] = hearing;
        return hearing;
    }

    /// <summary>The replayed player's PlayerDataBlock 1 full health, read once.</summary>
    internal static float FullHealth()
    {
        // A value of 0 or more means the read was already made. After a failure it stays 0, so the
        // read is not repeated.
        if (_fullHealth >= 0)
            return _fullHealth;
        try
        {
            _fullHealth = GameData.PlayerDataBlock.GetBlock(1)?.health ?? 0f;
        }
        catch (System.Exception e)
        {
            Plugin.Logger.Error("Reading the full player health failed: " + e.Message);
            _fullHealth = 0f;
        }
        if (_fullHealth <= 0)
        {
            Plugin.Logger.Error("PlayerDataBlock 1 gives no full health; damage taken read off health bars is left empty.");
            _fullHealth = 0f;
        }
        return _fullHealth;
    }

    /// <summary>Logs only the first failure to read detection data.</summary>
    private static void Once(string message)
    {
        // Only the first failure of any enemy type is logged; later ones are silent.
        if (_hearingFailed) return;
        _hearingFailed = true;
        Plugin.Logger.Error(message);
    }

    /// <summary>Runs the screen for one frame: turns it on or off with the replay, reads keys and draws.</summary>
    internal static void Tick()
    {
        PlaybackClock? clock = Replayer.Clock;
        Timeline? track = Replayer.Track;
        // Any missing piece turns the screen off, and On reads its header from Pending, so both
        // must be there.
        if (!Replayer.Active || clock is null || track is null || Replayer.Pending?.Header is null)
        {
            if (_on) Off();
            return;
        }
        if (!_on) On(Replayer.Pending);

        bool covered = Replayer.GameMenuOpen();
        // The frame the menu closes still counts as the menu's. Without this, the Esc that closed
        // it would also start a close or a leave here.
        _menuEsc = covered || _wasCovered;
        _wasCovered = covered;
        // A hold that began before the menu opened is dropped, so closing the menu cannot finish
        // it into a leave.
        if (covered) _closeFrom = -1f;
        if (_bar is not null)
            _bar.Visible = !Replayer.Preparing && !Hidden && !covered;
        if (_aim is not null)
            _aim.Visible = !Replayer.Preparing && !Hidden && !covered && FirstPerson.Active && !FirstPerson.Aiming;
        if (_hud is not null) _hud.Visible = !covered;
        // While the menu covers the screen, the pointer is never counted as over a replay panel.
        if (covered) PointerOnHud = false;

        // Held or Pressed, so a press that comes and goes within one frame still counts. Toggling
        // only on the rising edge keeps a held key from flickering the screen.
        bool hideDown = ReplayKeys.Held(ReplayKeys.HideUi) || ReplayKeys.Pressed(ReplayKeys.HideUi);
        if (hideDown && !_hideWasDown && !_menuEsc && !Replayer.Preparing)
            _hidden = !_hidden;
        _hideWasDown = hideDown;

        if (Replayer.Preparing)
        {
            // While preparing, the Play key skips the wait. Nothing past this point runs until
            // preparing ends.
            if (ReplayKeys.Pressed(ReplayKeys.Play))
                Replayer.SkipPreparing();
            Preparing();
            return;
        }

        // Told again at most every twenty seconds, and only when more were skipped.
        if (Skipped.Count > _skippedTold && Stopwatch.GetTimestamp() >= _skippedNext)
        {
            // The count told so far and the next allowed time are both kept, so a steady trickle
            // of skips is told at most once per twenty seconds.
            _skippedTold = Skipped.Count;
            _skippedNext = Stopwatch.GetTimestamp() + 20L * Stopwatch.Frequency;
            Notices.Push(_ui!.Text("toast.skipped", new object[] { _skippedTold }), NoticeTone.Warning, 5f, Frame.UnscaledTime, null);
        }

        ReplayCamera.Keys(InRecording, clock);
        uint now = clock.PositionMs;
        Analysis? report = Replayer.Report;
        MarkKeys(report, now);
        Roster(report, now);

        if (_bar is not null)
        {
            _bar.DurationMs = clock.DurationMs;
            _bar.PositionMs = now;
            _bar.Playing = clock.Playing;
            _bar.Speed = clock.Speed;
            // The marks are rebuilt only when the report is a different object, not when its
            // contents change.
            if (!ReferenceEquals(report, _marked))
                Mark(report);
            if (_statsClock is not null)
            {
                // With |= a change stays pending until it is drawn. Redraws happen at most every
                // 0.25 seconds of unscaled time.
                _statsDirty |= _statsClock.Advance(now);
                if (_statsDirty && Frame.UnscaledTime >= _statsNext)
                {
                    _statsDirty = false;
                    _statsNext = Frame.UnscaledTime + 0.25f;
                    Statistics(_statsClock.Players, now);
                }
            }
        }

        if (_auto && report is not null)
        {
            // After a jump back, the last switch would lie in the future. Moving it to now keeps
            // the director's timing measured from this position.
            if (now < _lastSwitchMs)
                _lastSwitchMs = now;
            // In the eye view no filter is passed to the director.
            int pick = Director.Choose(track.State, report, now, ReplayCamera.Target, _lastSwitchMs,
                ReplayCamera.Mode == ViewMode.Eye ? null : new System.Func<ulong, bool>(Replayer.Big));
            if (pick >= 0 && pick != ReplayCamera.Target)
            {
                // Picks 0 to 3 are player slots and 4 or more are enemies. Following a player
                // drops any enemy being watched.
                if (pick >= 4)
                {
                    ReplayCamera.WatchEnemy(pick, false);
                }
                else
                {
                    Replayer.Follow = pick;
                    ReplayCamera.StopEnemy();
                }
                _lastSwitchMs = now;
            }
        }

        Pace(clock, now);
        Draw(track.State, report, now);
        EnemyMarks.On = _outlines;
        EnemyMarks.Tick(track.State, ReplayCamera.Shown, ReplayCamera.ShownTurn * Vec.Forward);
    }

    /// <summary>Plays idle stretches at 8x while the screen chooses itself, and gives the earlier speed back after.</summary>
    private static void Pace(PlaybackClock clock, uint now)
    {
        bool idle = _auto && clock.Playing && Pacing.Idle(_idle, now);
        // A _paceFrom of 0 means the pace is not sped up. The earlier speed is saved only once,
        // and only when it is below 8.
        if (idle && _paceFrom == 0f && clock.Speed < 8f)
        {
            _paceFrom = clock.Speed;
            Speed(8f);
            return;
        }
        if (!idle && _paceFrom > 0f)
        {
            // The earlier speed is given back only while the clock is still at 8x, so a speed the
            // player picked meanwhile stays. The saved speed is dropped either way.
            if (clock.Speed == 8f)
                Speed(_paceFrom);
            _paceFrom = 0f;
        }
    }

    /// <summary>Jumps to just before an event and watches the player who went down there.</summary>
    private static void JumpToEvent(uint timeMs)
    {
        // Lands before the event rather than on it.
        Replayer.Jump(Highlights.Before(timeMs, 0));
        Analysis? report = Replayer.Report;
        if (report is null)
            return;
        int slot = Highlights.DownAt(report, timeMs);
        if (slot >= 0)
            WatchPlayer(slot);
    }

    private static void WatchPlayer(int slot)
    {
        // Only player slots 0 to 3 can be followed. Choosing one ends automatic choice.
        if (slot < 0 || slot > 3)
            return;
        Replayer.Follow = slot;
        ReplayCamera.StopEnemy();
        ManualChoice();
    }

    /// <summary>Shows a short notice in the replay language.</summary>
    internal static void Notice(string key, params object[] args) =>
        Notices.Push(_ui!.Text(key, args), NoticeTone.Info, 3f, Frame.UnscaledTime, null);

    /// <summary>Draws the preparation progress over a black screen.</summary>
    private static void Preparing()
    {
        HudElement? hud = _hud;
        HudCanvas? canvas = _canvas;
        // When Begin fails nothing is drawn and End is not called.
        if (hud is null || canvas is null || !canvas.Begin())
            return;
        // The other two canvases are cleared so no replay drawing shows over the progress screen.
        _world?.Clear();
        _over?.Clear();
        if (HudPointer.ScreenBounds(hud, out float left, out float bottom, out float right, out float top))
        {
            float x = (left + right) / 2f;
            float y = (bottom + top) / 2f;
            const float barWidth = 480f;
            _hints?.Hide();
            canvas.Rect(x, y, right - left, top - bottom, Black);
            var (lifted, bodies, total, gearDone, elapsed, limit) = Replayer.PrepareProgress();
            // One step for leaving the elevator, one per player body made and four for the gear.
            // Example: out of the elevator, 3 of 4 bodies and 2 pieces of gear on gives
            // (1 + 3 + 2) / 9 ≈ 0.67. Bodies are capped at total, so the bar never runs past full
            // on that count.
            int steps = 1 + total + 4;
            float share = System.Math.Clamp(((lifted ? 1 : 0) + System.Math.Min(bodies, total) + gearDone) / (float)steps, 0f, 1f);
            canvas.Text(_ui!.Text("screen.preparing"), x, y + 58f, 22f, UIKitColors.MenuOver, HudAlign.Center, true);
            canvas.Text(_ui.Text(lifted ? "prepare.waiting" : "prepare.landing", new object[] { bodies, total, gearDone, 4 }),
                x, y + 24f, 16f, UIKitColors.GameText, HudAlign.Center, false);
            canvas.Rect(x, y - 4f, barWidth, 8f, Fade(UIKitColors.GameText, 0.15f));
            // Rect is placed by its centre, as the full-screen rect above shows. So the bar's
            // centre moves right with its width to keep its left edge at x - 240. At share 0.5 it
            // is 240 wide and centred at x - 120.
            if (share > 0f)
                canvas.Rect(x - barWidth / 2f + barWidth * share / 2f, y - 4f, barWidth * share, 8f, UIKitColors.MenuOver);
            // Elapsed time is capped at the limit, so the shown count never passes it.
            canvas.Text(_ui.Text("prepare.skip", new object[]
                {
                    System.Math.Min(elapsed, limit).ToString("0", CultureInfo.InvariantCulture),
                    limit.ToString("0", CultureInfo.InvariantCulture),
                    ReplayKeys.Name(ReplayKeys.Play),
                }),
                x, y - 32f, 14f, Fade(UIKitColors.GameText, 0.7f), HudAlign.Center, false);
        }
        canvas.End();
    }

    private static void MarkKeys(Analysis? analysis, uint now)
    {
        // A short tap closes the top thing; a long hold leaves the replay.
        if (ReplayKeys.Pressed(ReplayKeys.Close) && !_menuEsc)
            _closeFrom = Frame.UnscaledTime;
        // A hold of ExitSeconds leaves while the key is still down, without waiting for release. A
        // release before TapSeconds closes one thing. A release between 0.35 and 1 second does
        // nothing.
        if (_closeFrom >= 0)
        {
            float held = Frame.UnscaledTime - _closeFrom;
            if (ReplayKeys.Held(ReplayKeys.Close) && held >= ExitSeconds)
            {
                _closeFrom = -1f;
                Exit();
                return;
            }
            else if (!ReplayKeys.Held(ReplayKeys.Close))
            {
                _closeFrom = -1f;
                if (held < TapSeconds) CloseTop();
            }
        }

        // The keys panel.
        if (ReplayKeys.Pressed(ReplayKeys.Help))
        {
            _pinKeys = !_pinKeys;
            _showMenu = false;
        }

        // The chat panel.
        if (ReplayKeys.Pressed(ReplayKeys.Chat))
        {
            Panel(Tab.Chat);
            // Opening chat also turns the camera's UI state on. Closing chat leaves that state to
            // CloseTop.
            if (_showLog)
                ReplayCamera.SetUi(true);
        }

        // Close, Help and Chat work without a report; only mark jumps need one.
        if (analysis is null) return;
        // Next or earlier interest point.
        if (ReplayKeys.Pressed(ReplayKeys.NextMark) || ReplayKeys.Pressed(ReplayKeys.MarkForward))
            JumpMark(analysis, now, next: true);
        if (ReplayKeys.Pressed(ReplayKeys.PreviousMark) || ReplayKeys.Pressed(ReplayKeys.MarkBack))
            JumpMark(analysis, now, next: false);
    }

    /// <summary>Closes the most recently opened thing, then the screen itself at last.</summary>
    private static void CloseTop()
    {
        // Each press closes one thing, so closing several takes several.
        if (ReplayCamera.Flying) ReplayCamera.Land();
        else if (_showMenu || _pinKeys)
            _showMenu = _pinKeys = false;
        else if (_hidden)
            _hidden = false;
        else if (_showEvents || _showLog || _showStats || _showHighlights)
            _showEvents = _showLog = _showStats = _showHighlights = false;
        else if (ReplayCamera.Enemy >= 0)
            ReplayCamera.StopEnemy();
        else if (ReplayCamera.Ui)
            ReplayCamera.SetUi(false);
        else
            ReplayCamera.GameMenu();
    }

    /// <summary>Opens one of the panels and closes the rest, or closes it when it was the one shown: the same key again gives its keyboard back.</summary>
    private static void Panel(Tab tab)
    {
        // Any tab other than Events, Highlights and Chat stands for the statistics panel.
        bool was = tab switch
        {
            Tab.Events => _showEvents,
            Tab.Highlights => _showHighlights,
            Tab.Chat => _showLog,
            _ => _showStats,
        };
        // Every panel is cleared first, so at most one is ever shown and the scroll starts at the
        // top.
        _showHighlights = _showStats = _showLog = _showEvents = false;
        _scroll = 0;
        if (!was)
            switch (tab)
            {
                case Tab.Events:
                    _showEvents = true;
                    break;
                case Tab.Highlights:
                    _showHighlights = true;
                    break;
                case Tab.Chat:
                    _showLog = true;
                    break;
                default:
                    _showStats = true;
                    break;
            }
    }

    private static void JumpMark(Analysis analysis, uint now, bool next)
    {
        long landing = Highlights.MarkLanding(analysis, now, next, _lastLanding);
        // A negative landing means there is no mark that way, and the position and last landing
        // stay as they are.
        if (landing < 0)
            return;
        // The landing is kept so the next jump gets it back from MarkLanding.
        _lastLanding = landing;
        Replayer.Jump((uint)landing);
    }

    private static void On(ReplayEntry entry)
    {
        _on = true;
        _statsWidth = 0;
        _header = entry.Header;
        UIKitColors.Refresh();
        _title = ReplayList.LevelName(entry);
        // With no start time the date is left out. Three spaces part the date from the recorder.
        _subtitle = (entry.Start == default ? "" : entry.Start.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture) + "   ")
                  + (string.IsNullOrEmpty(_header.RecorderName)
                      ? ""
                      : _ui!.Text("screen.recorder", new object[]
                        {
                            PlayerName.Plain(_header.RecorderName),
                            _ui.Text(_header.RecorderIsHost ? "list.host" : "list.client"),
                        }));
        _hidden = false;          // each recording's screen decides itself, as the game's does
        _scroll = 0;              // back to the first block of the panel that opens now
        _closeFrom = -1f;
        // Per-recording state is reset here, so nothing from the earlier recording carries into
        // this one.
        System.Array.Clear(NoAimTold);
        _skippedTold = 0;
        _skippedNext = 0;
        Notices.Clear();          // the earlier recording's own lines are not this recording's
        _missionFull = 0f;
        for (int i = 0; i < ReplayFeed.Rows.Length; i++)
            RowTitles[i] = _ui!.Text(ReplayFeed.Key(ReplayFeed.Rows[i]));
        // The stats panel's two top-item labels, read off the replay language once.
        _topWeaponTitle = _ui!.Text("stats.topweapon");
        _topEnemyTitle = _ui.Text("stats.topenemy");
        // -1 makes the next roster look treat every slot as new.
        _presenceSeen = -1;       // the first look fills the roster before anything else does
        Roster(null, 0);
        // Every slot present at the start counts as once held.
        for (int i = 0; i < 4; i++)
            EverHeld[i] = InRecording[i];
        _kills = [];
        KillTexts.Clear();
        _marked = null;
        _lastSwitchMs = 0;
        _auto = true;                 // a replay chooses its own screen by default
        _paceFrom = 0f;
        _highlights = [];
        _idle = [];
        HighlightTexts.Clear();
        Pops.Clear();
        PopsMade = 0;
        _pinKeys = _showMenu = _board = _showHighlights = _showStats = _showEvents = _showLog = false;
        _page = StatsPage.Team;
        ChatRows.Clear();
        if (_hud is not null) _hud.Visible = true;
        if (_bar is not null)
        {
            _bar.Visible = true;
            _bar.Colour = UIKitColors.GameText;
            _bar.Backing = Plate(PlateAlpha);
            _bar.Bare = true;         // lives on its own: no panel between the replay and the player's eyes
        }
        ReplayCamera.On();
        if (_hide is not null) _hide.Active = true;
        // The game's own HUD yields to the screen's.
        _ui!.HudAlone = true;
        ReplayAssist.Allies = _outlines;
    }

    /// <summary>Gives the screen and the game's HUD back and lets the camera go; safe on an already empty screen.</summary>
    private static void Off()
    {
        // Each step checks for what it needs, so Off can run before Load built the screen or twice
        // in a row.
        _on = false;
        if (_hud is not null) _hud.Visible = false;
        if (_bar is not null) _bar.Visible = false;
        if (_aim is not null) _aim.Visible = false;
        ReplayCamera.Off();
        if (_hide is not null) _hide.Active = false;
        if (_ui is not null) _ui.HudAlone = false;
        EnemyMarks.On = false;
        EnemyMarks.Clear();
        _marked = null;
        ClearRating();
    }

    /// <summary>Lets go of automatic choice: the player asked for this screen themselves.</summary>
    internal static void ManualChoice() => _auto = false;

    /// <summary>Whether the replay chooses whom to watch itself.</summary>
    internal static bool Auto => _auto;

    internal static void ToggleAuto() => _auto = !_auto;

    /// <summary>Steps one frame; a step back is a jump, as the recording only plays forward.</summary>
    private static void Step(int direction)
    {
        PlaybackClock? clock = Replayer.Clock;
        if (clock is null)
            return;
        clock.Step(direction);
        // The clock steps first, and a step back then jumps to the clock's new position.
        if (direction < 0)
            Replayer.Jump(clock.PositionMs);
    }

    /// <summary>Changes to one of the clock's own speeds.</summary>
    private static void Speed(float speed)
    {
        PlaybackClock? clock = Replayer.Clock;
        if (clock is null)
            return;
        // Speeds are found by exact match in PlaybackClock.Speeds. A speed that is not listed, or
        // a clock speed that is not listed, changes nothing. The clock is moved by the difference
        // in index.
        int wanted = System.Array.IndexOf(PlaybackClock.Speeds, speed);
        int current = System.Array.IndexOf(PlaybackClock.Speeds, clock.Speed);
        if (wanted >= 0 && current >= 0)
            clock.ChangeSpeed(wanted - current);
    }
}
