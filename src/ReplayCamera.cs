/*
 * Drives the replay camera each frame. Keys turns key and mouse presses into clock changes, player
 * or enemy picks, view switches and camera-path commands. Place runs from a late-update hook
 * registered in On, computes the pose for the effective view and hands it to the camera lease. All
 * state is static and shared: SetMode reads the last shown pose so a new view starts where the
 * camera was, and Place stores that pose at the end of each frame. On takes the camera and input
 * leases and resets the state; Off returns them, after which Late does nothing.
 */
using System;
using System.Collections.Generic;
using ForgeCore;
using ForgeUI;
using UnityEngine;
using static ForgeCore.Vec;

namespace ForgeReplay;

/// The camera's views. Free comes first, so a default means no person view was chosen.
internal enum ViewMode { Free, Orbit, Follow, Eye, Overhead }

/// Moving the camera over a replay.
internal static class ReplayCamera
{
    private const float FollowUp = 0.45f;
    private const float Fast = 4f;
    private const float LookScale = 1f;
    private const float EyeForward = 0.12f;
    private const float GlideSeconds = 0.45f;
    private const float GlideFarthest = 25f;
    private const float OrbitTilt = 8f;
    private const float SlowestFree = 1.5f;
    private const float FastestFree = 48f;
    private const float NearestFollow = 1.5f;
    private const float FarthestFollow = 8f;

    /// <summary>
    /// The game's own handling of these inputs is blocked while the lease is held; the free and
    /// orbit views still read the same axes through InputLease.Axis.
    /// </summary>
    private static readonly InputAction[] Blocked = { InputAction.Fire, InputAction.LookHorizontal, InputAction.LookVertical,
        InputAction.MoveHorizontal, InputAction.MoveVertical };

    private static CameraLease _view;
    private static InputLease _input;
    private static PointerToggle _pointer;
    /// <summary>
    /// Set once the late-update hook is registered, so repeated On calls never register Late twice.
    /// </summary>
    private static bool _late;
    /// <summary>
    /// False until Place has shown a pose since On; the first placed frame skips smoothing and
    /// gliding.
    /// </summary>
    private static bool _placed;
    private static float _yaw;
    private static float _pitch;
    private static float _height;
    private static float _speed = 8;
    private static float _distance;
    private static float _orbitYaw;
    private static float _orbitPitch;
    /// <summary>
    /// Glide progress from 0 to 1; 1 means no glide is running.
    /// </summary>
    private static float _glide;
    private static float _heading;
    /// <summary>
    /// The smoothed distance the follow or orbit camera may sit from the focus before world
    /// geometry is in the way.
    /// </summary>
    private static float _clear;
    private static Vector3 _free;
    /// <summary>
    /// _shown and _shownTurn hold the pose last handed to the lease, after smoothing and gliding.
    /// </summary>
    private static Vector3 _shown;
    private static Vector3 _velocity;
    private static Vector3 _glideFrom;
    private static Quaternion _shownTurn;
    private static Quaternion _glideTurn;
    /// <summary>
    /// The effective mode and aim of the last placed frame; a change in either starts a glide and
    /// turns off smoothing.
    /// </summary>
    private static ViewMode _lastMode;
    private static int _lastAim;

    internal static ViewMode Mode { get; private set; }

    /// The enemy being watched, or `-1`.
    internal static int Enemy { get; private set; }

    /// What the camera is aimed at: the enemy while one is picked, else the player.
    internal static int Target => Enemy < 0 ? Replayer.Follow : Enemy;

    /// Whether the camera is walking the marked path.
    internal static bool Flying => _pathAt >= 0;

    /// Pins an enemy; a pick by hand out of the free view drops into the orbit.
    internal static void WatchEnemy(int entity, bool byHand = true)
    {
        // Ids below 4 are the player slots that Keys and Place loop over, so only ids from 4 up
        // are taken as enemies.
        if (entity < 4) return;
        if (byHand && Mode == ViewMode.Free) SetMode(ViewMode.Orbit);
        Enemy = entity;
    }

    internal static void StopEnemy() => Enemy = -1;

    /// Steps to the enemy being aimed at, else to the next one ranked by distance.
    private static void NextEnemy()
    {
        var track = Replayer.Track;
        if (track == null) return;
        var state = track.State;
        // First tries the enemy the shown camera looks at; when there is none, or it is the enemy
        // already pinned, it ranks enemies by distance from the current target, or from the camera
        // when that pose is absent, and takes the one after the pinned enemy.
        var look = _shownTurn * Forward;
        var pick = EnemyPick.Aimed(state, _shown.x, _shown.y, _shown.z, look.x, look.y, look.z);
        if (pick < 0 || pick == Enemy)
        {
            ref var pose = ref state.Poses[Target];
            var from = pose.Present ? new Vector3(pose.X, pose.Y, pose.Z) : _shown;
            EnemyPick.Ranked(state, from.x, from.y, from.z, Replayer.Big, Ranked);
            pick = EnemyPick.Next(Ranked, Enemy);
        }
        if (pick < 0) { ReplayScreen.Notice("enemy.none"); return; }
        WatchEnemy(pick);
        ReplayScreen.ManualChoice();
    }

    /// Everything that works the camera path with the keyboard.
    private static void PathKeys()
    {
        if (ReplayKeys.Pressed(ReplayKeys.PathMark)) PathMark();
        if (ReplayKeys.Pressed(ReplayKeys.PathClear)) PathClear();
        if (ReplayKeys.Pressed(ReplayKeys.PathPlay)) PathPlay();
    }

    /// Puts a key at the view the camera is holding; only in the free view.
    private static void PathMark()
    {
        if (Mode != ViewMode.Free) { ReplayScreen.Notice("path.freeonly"); return; }
        // The key stores the unsmoothed free position and facing plus the current flight speed.
        Path.Add(_free.x, _free.y, _free.z, _yaw, _pitch, _speed);
        ReplayScreen.Notice("path.marked", Path.Keys.Count);
    }

    private static void PathClear()
    {
        Path.Clear();
        _pathAt = -1;
        ReplayScreen.Notice("path.cleared");
    }

    private static void PathPlay()
    {
        // Acts as a toggle: a second call while flying stops the flight. At least two keys are
        // needed before a flight can start.
        if (Flying) { _pathAt = -1; return; }
        if (Path.Keys.Count < 2) { ReplayScreen.Notice("path.few"); return; }
        SetMode(ViewMode.Free);
        _pathAt = 0;
    }

    /// <summary>
    /// A text command interface to the camera path. Matching ignores case, and every accepted
    /// action ends by reporting the state. Both "play" and "stop" go to PathPlay, which toggles.
    /// </summary>
    internal static string Film(string action)
    {
        if (_view == null) return "no replay";
        switch (action.ToLowerInvariant())
        {
            case "mark": PathMark(); goto case "state";
            case "clear": PathClear(); goto case "state";
            case "play": case "stop": PathPlay(); goto case "state";
            default: return "no film action " + action + "; one of mark, play, stop, clear, state";
            case "state": return "film points=" + Path.Keys.Count + " flying=" + (Flying ? "yes" : "no")
                                 + " view=" + Mode;
        }
    }

    internal static void Land() => _pathAt = -1;

    internal static bool Ui => _pointer?.Using ?? false;

    /// Whether the camera is at the followed player's own eyes.
    internal static bool Eyes => _view != null && Mode == ViewMode.Eye && Enemy < 0;

    internal static UnityEngine.Vector3 Shown => _shown;

    /// Where the camera was last shown and pointed — the smoothed transform, not
    /// the one the mode computed for this frame.
    internal static UnityEngine.Quaternion ShownTurn => _shownTurn;

    /// Takes the camera and the keys for the replay.
    internal static void On()
    {
        // Resets the view to an orbit behind the followed player 3.2 units out, clears the path
        // and marks nothing as placed, so the next Place snaps straight to its pose.
        Mode = ViewMode.Orbit;
        Enemy = -1;
        _orbitYaw = _orbitPitch = 0;
        _distance = 3.2f;
        _height = 18;
        Path.Clear();
        _pathAt = -1;
        _velocity = Zero;
        _glide = 1;
        _lastAim = -1;
        _placed = false;
        if (_pointer == null) _pointer = HudPointer.Toggle("EvtaNix.ForgeReplay");
        _pointer.Enabled = true;
        _view = CameraLease.Take("EvtaNix.ForgeReplay");
        _input = InputLease.Take("EvtaNix.ForgeReplay");
        _input.Block(Blocked);
        if (!_late)
        {
            _late = true;
            Frame.OnLateUpdate("EvtaNix.ForgeReplay", Late);
        }
    }

    /// Gives the camera, the keys and the pointer back.
    internal static void Off()
    {
        // The late-update hook stays registered; Late returns early once _view is null.
        _view?.Dispose();
        _view = null;
        _input?.Dispose();
        _input = null;
        if (_pointer != null) _pointer.Enabled = false;
    }

    internal static void Keys(bool[] present, PlaybackClock clock)
    {
        if (_view == null) return;

        // The tail of GameMenu(): released on the frame after the press.
        if (_menuDown)
        {
            _menuDown = false;
            _input?.Release(InputAction.UiPause);
        }

        if (ReplayKeys.Pressed(ReplayKeys.Play)) clock.Toggle();
        if (ReplayKeys.Pressed(ReplayKeys.Forward)) Replayer.Jump(clock.PositionMs + 5000);
        if (ReplayKeys.Pressed(ReplayKeys.Back))
            Replayer.Jump(clock.PositionMs > 5000 ? clock.PositionMs - 5000 : 0);
        if (ReplayKeys.Pressed(ReplayKeys.FastForward))
        {
            // Holding fast forward remembers the speed and play state, runs at the 4× step, and
            // restores both on release.
            _fastFrom = (clock.Speed, clock.Playing);
            SetSpeed(clock, Fast);
            clock.Play();
        }
        if (ReplayKeys.Released(ReplayKeys.FastForward) && _fastFrom is { } fast)
        {
            _fastFrom = null;
            SetSpeed(clock, fast.Speed);
            if (!fast.Playing) clock.Pause();
        }
        // While rewind is held, it jumps back 5000 ms at most every 0.25 seconds of unscaled time.
        if (ReplayKeys.Held(ReplayKeys.Rewind) && Frame.UnscaledTime >= _rewindAt)
        {
            _rewindAt = Frame.UnscaledTime + 0.25f;
            Replayer.Jump(clock.PositionMs > 5000 ? clock.PositionMs - 5000 : 0);
        }
        if (ReplayKeys.Pressed(ReplayKeys.ToStart)) Replayer.Jump(0);
        if (ReplayKeys.Pressed(ReplayKeys.ToEnd))
            Replayer.Jump(clock.DurationMs > 500 ? clock.DurationMs - 500 : 0);
        if (ReplayKeys.Pressed(ReplayKeys.Faster)) clock.ChangeSpeed(1);
        if (ReplayKeys.Pressed(ReplayKeys.Slower)) clock.ChangeSpeed(-1);
        if (ReplayKeys.Pressed(ReplayKeys.FrameForward)) clock.Step(1);
        if (ReplayKeys.Pressed(ReplayKeys.FrameBack)) { clock.Step(-1); Replayer.Jump(clock.PositionMs); }

        for (var i = 0; i < 4; i++)
            if (ReplayKeys.Pressed(ReplayKeys.Watch[i]) && present[i]) Select(i);
        if (ReplayKeys.Pressed(ReplayKeys.PlayerPreviousKey)) Cycle(present, -1);
        if (ReplayKeys.Pressed(ReplayKeys.PlayerNextKey)) Cycle(present, 1);

        if (ReplayKeys.Pressed(ReplayKeys.CameraNextKey)) SetMode(ReplayView.NextPersonView(Mode));

        // Mouse buttons count unless the pointer is shown and near the HUD, so clicks on the HUD
        // do not move the camera.
        var wantsMouse = !Ui || !ReplayScreen.PointerNearHud;
        if (wantsMouse && ReplayKeys.Pressed(ReplayKeys.CameraNext))
        {
            // With the pointer out, a click on an enemy pins that enemy.
            var under = Ui ? ReplayScreen.EnemyUnderPointer() : -1;
            if (under >= 0)
            {
                WatchEnemy(under);
                ReplayScreen.ManualChoice();
            }
            else SetMode(ReplayView.NextPersonView(Mode));
        }
        if (wantsMouse && ReplayKeys.Pressed(ReplayKeys.PlayerNext)) Cycle(present, 1);
        if (wantsMouse && ReplayKeys.Pressed(ReplayKeys.PlayerPrevious)) Cycle(present, -1);
        if (wantsMouse && ReplayKeys.Pressed(ReplayKeys.Reset)) Reset();

        if (ReplayKeys.Pressed(ReplayKeys.Free)) ToggleView(ViewMode.Free);
        if (ReplayKeys.Pressed(ReplayKeys.Above))
            SetMode(Mode == ViewMode.Overhead ? ViewMode.Orbit : ViewMode.Overhead);
        if (ReplayKeys.Pressed(ReplayKeys.Auto)) ReplayScreen.ToggleAuto();
        if (ReplayKeys.Pressed(ReplayKeys.Enemy)) NextEnemy();
        PathKeys();
    }

    /// Opens the game's menu above the viewer by pressing its pause input.
    internal static void GameMenu()
    {
        // Does nothing without an input lease or while the game's menu is already open.
        if (_input == null || Replayer.GameMenuOpen()) return;
        _input.Press(InputAction.UiPause);
        _menuDown = true;
    }

    /// Nudges toward `speed` through the steps the clock offers.
    private static void SetSpeed(PlaybackClock clock, float speed)
    {
        // Only changes speed when both values are steps in PlaybackClock.Speeds. It moves by the
        // difference in their indices; for example, from index 2 to index 5 it calls
        // ChangeSpeed(3).
        var target = Array.IndexOf(PlaybackClock.Speeds, speed);
        var now = Array.IndexOf(PlaybackClock.Speeds, clock.Speed);
        if (target >= 0 && now >= 0) clock.ChangeSpeed(target - now);
    }

    /// Back behind the followed player.
    internal static void Reset()
    {
        SetMode(ViewMode.Orbit);
        _distance = 3.2f;
        _orbitPitch = 0;
        // Makes the next follow or orbit frame in Place turn the orbit yaw to the player's current
        // heading.
        _behind = true;
    }

    private static bool _snap;

    /// Cuts to the next view instead of gliding.
    internal static void Snap() => _snap = true;

    /// Puts the free camera at a given place and facing.
    internal static void PlaceFree(Vector3 at, float yaw, float pitch)
    {
        // SetMode first copies the shown pose into the free camera; the given place then
        // overwrites it, and _snap makes the move a cut rather than a glide.
        SetMode(ViewMode.Free);
        _free = at;
        _yaw = yaw;
        _pitch = pitch;
        _velocity = Zero;
        _snap = true;
    }

    internal static void Select(int slot)
    {
        // Unlike Watch, this goes ahead even when the slot is already followed. That also clears a
        // pinned enemy, and it records a manual choice either way.
        if (slot != Replayer.Follow && Mode != ViewMode.Orbit) _orbitYaw = _orbitPitch = 0;
        SetMode(ReplayView.Select(Mode, Replayer.Follow, slot));
        Replayer.Follow = slot;
        Enemy = -1;
        ReplayScreen.ManualChoice();
    }

    /// Carries the view to another player.
    private static void Watch(int slot)
    {
        // Picking the player already followed, with no enemy pinned, changes nothing.
        if (slot == Replayer.Follow && Enemy < 0) return;
        if (Mode != ViewMode.Orbit) _orbitYaw = _orbitPitch = 0;
        SetMode(ReplayView.Select(Mode, Replayer.Follow, slot));
        Replayer.Follow = slot;
        Enemy = -1;
        ReplayScreen.ManualChoice();
    }

    /// Toggling the free view again drops back into the orbit.
    internal static void ToggleView(ViewMode mode)
    {
        SetMode(Mode == mode ? ViewMode.Orbit : mode);
    }

    /// Switches the view; entering the free view or the orbit keeps the facing the
    /// camera was last shown with.
    internal static void SetMode(ViewMode mode)
    {
        // Euler angles of the shown turn are read only when entering the free view or the orbit
        // from another mode. Unity returns pitch from 0 to 360, so for example 350 becomes -10.
        var from = mode is ViewMode.Free or ViewMode.Orbit && Mode != mode ? _shownTurn.eulerAngles : default;
        if (mode == ViewMode.Free && Mode != ViewMode.Free)
        {
            _free = _shown;
            _yaw = from.y;
            _pitch = from.x > 180 ? from.x - 360 : from.x;
            _velocity = Zero;
        }
        if (mode == ViewMode.Eye) Enemy = -1;
        if (mode == ViewMode.Orbit && Mode != ViewMode.Orbit)
        {
            _orbitYaw = from.y;
            // 8 is subtracted because Place adds OrbitTilt back, which keeps the shown pitch. For
            // example, shown pitch 20 gives _orbitPitch 12, drawn as 8 + 12 = 20. Steep values are
            // clamped to -35 to 60.
            _orbitPitch = UnityEngine.Mathf.Clamp((from.x > 180 ? from.x - 360 : from.x) - 8, -35, 60);
        }
        Mode = mode;
    }

    internal static void SetUi(bool ui) => _pointer?.Set(ui);

    /// Mouse wheel: flight speed in the free view, height overhead, distance when
    /// following or orbiting.
    internal static void Wheel(float notches)
    {
        if (notches == 0) return;
        switch (Mode)
        {
            case ViewMode.Free:
                // Each notch scales speed by 1.25: 8 becomes 10 for one notch up and 6.4 for one
                // down, kept between 1.5 and 48.
                _speed = UnityEngine.Mathf.Clamp(_speed * UnityEngine.Mathf.Pow(1.25f, notches), SlowestFree, FastestFree);
                break;
            case ViewMode.Overhead:
                // Wheel up lowers the overhead camera by 2 units per notch, within 6 to 60. In the
                // follow views, wheel up moves the camera closer by 0.4 per notch, within 1.5 to
                // 8.
                _height = UnityEngine.Mathf.Clamp(_height - notches * 2, 6, 60);
                break;
            case ViewMode.Follow or ViewMode.Orbit:
                _distance = UnityEngine.Mathf.Clamp(_distance - notches * 0.4f, NearestFollow, FarthestFollow);
                break;
        }
    }

    internal static void Cycle(bool[] present, int direction)
    {
        Watch(ReplayView.Next(present, Replayer.Follow, direction));
    }

    /// The followed player's eye pose while the eye view has settled on them.
    internal static bool EyePose(out Vector3 position, out Quaternion turn)
    {
        position = default;
        turn = default;
        var track = Replayer.Track;
        var clock = Replayer.Clock;
        // Gives a pose only once any glide has finished, in the eye view, with no enemy pinned. It
        // matches the eye target Place computes.
        if (track == null || clock == null || _glide < 1 || Mode != ViewMode.Eye || Enemy >= 0) return false;
        var follow = Replayer.Follow;
        if (!track.State.Shown(follow, clock.PositionMs, out var px, out var py, out var pz,
                out var qx, out var qy, out var qz, out var qw))
            return false;
        turn = new Quaternion(qx, qy, qz, qw);
        position = new Vector3(px, py, pz)
                   + Up * ReplayView.EyeHeight(Locomotion(track.State.PlayerStatus[follow]))
                   + turn * Forward * EyeForward;
        return true;
    }

    private static void Late()
    {
        if (_view == null || !Replayer.Active) return;
        try
        {
            Place();
        }
        catch (Exception e)
        {
            // Catches anything Place throws so it does not escape the late-update callback;
            // ErrorOnce limits the log.
            Plugin.Logger.ErrorOnce("Placing the replay camera failed: " + e);
        }
    }

    /// The compass bearing of a direction, in degrees from 0 to 360.
    private static float Heading(Vector3 forward)
    {
        // Atan2(x, z) measures clockwise from +z: (1,0,0) gives 90, and (-1,0,0) gives -90, which
        // becomes 270.
        var angle = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        return angle < 0 ? angle + 360 : angle;
    }

    private const float EnemyEye = 1.2f;

    private static readonly CameraPath Path = new();
    /// <summary>
    /// -1 when not flying, else the seconds elapsed along the path.
    /// </summary>
    private static float _pathAt = -1;

    /// <summary>
    /// Reused by NextEnemy for the distance ranking, so no new list is made per press.
    /// </summary>
    private static readonly List<int> Ranked = [];

    private static bool _menuDown;
    private static (float Speed, bool Playing)? _fastFrom;
    private static float _rewindAt;

    /// Whether the orbit still needs to settle behind the player.
    private static bool _behind;

    private static void Place()
    {
        var track = Replayer.Track;
        var clock = Replayer.Clock;
        var lease = _view;
        if (track == null || clock == null || lease == null) return;

        // Capping the step at 0.1 s keeps a long frame from jumping the smoothing and the path
        // flight.
        var dt = Math.Min(Frame.UnscaledDeltaTime, 0.1f);
        var state = track.State;
        var follow = Replayer.Follow;
        var pin = Enemy;
        var into = pin >= 4 ? pin : follow;
        var placed = state.Shown(into, clock.PositionMs, out var px, out var py, out var pz,
            out var qx, out var qy, out var qz, out var qw);
        // A pinned enemy with no shown pose is dropped, and the followed player is tried instead.
        if (pin >= 4 && !placed)
        {
            Enemy = pin = -1;
            placed = state.Shown(follow, clock.PositionMs, out px, out py, out pz, out qx, out qy, out qz, out qw);
        }
        if (!placed)
        {
            // If the followed player has no pose either, the first present slot from 0 to 3 with a
            // shown pose becomes the one followed.
            for (var i = 0; i < 4 && !placed; i++)
                if (state.Poses[i].Present && state.Shown(i, clock.PositionMs,
                        out px, out py, out pz, out qx, out qy, out qz, out qw))
                {
                    placed = true;
                    Replayer.Follow = follow = i;
                }
        }
        var player = new Vector3(px, py, pz);
        var turn = new Quaternion(qx, qy, qz, qw);
        var aim = pin >= 0 ? pin : follow;
        // An enemy has no eye view, so the eye mode is drawn as the follow view while one is
        // pinned; Mode itself stays Eye.
        var mode = pin >= 0 && Mode == ViewMode.Eye ? ViewMode.Follow : Mode;
        if (Flying && Mode != ViewMode.Free) _pathAt = -1;
        var eye = pin >= 0 ? EnemyEye : ReplayView.EyeHeight(Locomotion(state.PlayerStatus[follow]));

        // Nothing has ever been shown and no pose exists, so the camera is left alone.
        if (!placed && !_placed) return;

        // Losing every pose after having shown one turns to the free view, which SetMode starts
        // from the last shown pose.
        if (!placed && Mode != ViewMode.Free) SetMode(ViewMode.Free);

        if (placed && !_placed && Mode == ViewMode.Free)
        {
            // On the very first placed frame, the free camera starts 2 units above the player,
            // facing the player's heading and level.
            _free = player + Up * 2;
            _yaw = Heading(turn * Forward);
            _pitch = 0;
        }

        if (!Ui || !ReplayScreen.WheelTaken) Wheel(Input.mouseScrollDelta.y);

        Vector3 target;
        Quaternion heading;
        switch (mode)
        {
            case ViewMode.Eye:
            {
                target = player + Up * eye + turn * Forward * EyeForward;
                heading = turn;
                break;
            }
            case ViewMode.Overhead:
                target = player + Up * _height;
                // Pitch 90 looks straight down, with yaw fixed at 0 so the view does not turn with
                // the player.
                heading = Quaternion.Euler(90, 0, 0);
                break;
            case ViewMode.Free:
            {
                var motion = Zero;
                if (Flying && Path.Sample(_pathAt, out var fx, out var fy, out var fz, out var fyaw, out var fpitch))
                {
                    // Path flight sets the pose directly and zeroes velocity. Once the elapsed
                    // time passes the path length, flight ends and the camera stays at the last
                    // sample.
                    _pathAt += dt;
                    _free = new Vector3(fx, fy, fz);
                    _yaw = fyaw;
                    _pitch = fpitch;
                    _velocity = Zero;
                    if (_pathAt > Path.Seconds) _pathAt = -1;
                }
                else if (!Ui)
                {
                    _yaw += InputLease.Axis(InputAction.LookHorizontal) * LookScale;
                    _pitch = UnityEngine.Mathf.Clamp(_pitch - InputLease.Axis(InputAction.LookVertical) * LookScale, -89, 89);
                    var move = new Vector3(UnityEngine.Mathf.Clamp(InputLease.Axis(InputAction.MoveHorizontal), -1, 1), 0,
                        UnityEngine.Mathf.Clamp(InputLease.Axis(InputAction.MoveVertical), -1, 1));
                    var vertical = (ReplayKeys.HeldAnyModifiers(ReplayKeys.Rise) ? 1 : 0) - (ReplayKeys.HeldAnyModifiers(ReplayKeys.Sink) ? 1 : 0);
                    // Movement follows the full facing, pitch included, so pushing forward flies
                    // where the camera looks. Rise and Sink add straight up or down, and holding
                    // Fast multiplies by 4.
                    motion = (Quaternion.Euler(_pitch, _yaw, 0) * move + Up * vertical) * _speed *
                             (ReplayKeys.HeldAnyModifiers(ReplayKeys.Fast) ? Fast : 1);
                }
                // Eases velocity toward the wanted motion at rate 12, which is about 18% per frame
                // at 60 fps. With no input the camera coasts to a stop.
                _velocity = UnityEngine.Vector3.Lerp(_velocity, motion, 1 - UnityEngine.Mathf.Exp(-12f * dt));
                _free += _velocity * dt;
                target = _free;
                heading = Quaternion.Euler(_pitch, _yaw, 0);
                break;
            }
            default:
            {
                var chase = mode == ViewMode.Follow;
                if (!Ui && !chase)
                {
                    _orbitYaw += InputLease.Axis(InputAction.LookHorizontal) * LookScale;
                    _orbitPitch = UnityEngine.Mathf.Clamp(_orbitPitch - InputLease.Axis(InputAction.LookVertical) * LookScale, -35, 60);
                }
                var focus = player + Up * eye;
                var facing = turn * Forward;
                // The vertical part of the player's facing is kept before flattening; the follow
                // view uses it for pitch. A facing that is nearly straight up or down gives
                // heading 0.
                var held = facing.y;
                facing.y = 0;
                var wanted = SqrLength(facing) > 1e-4f ? Heading(facing) : 0;
                // Smoothing only runs across frames with the same view and aim; any change or a
                // snap takes the new values at once.
                var steady = _placed && !_snap && _lastMode == mode && _lastAim == aim;
                _heading = steady
                    ? Mathf.LerpAngle(_heading, wanted, 1 - Mathf.Exp(-12f * dt))
                    : wanted;
                if (!_placed || _behind)
                {
                    if (mode == ViewMode.Orbit)
                    {
                        // Only the orbit consumes _behind. In the follow view it stays set until
                        // the next orbit frame.
                        _orbitYaw = wanted;
                        _behind = false;
                    }
                }

                var aside = (chase
                    ? Quaternion.Euler(OrbitTilt, _heading, 0)
                    : Quaternion.Euler(OrbitTilt + _orbitPitch, _orbitYaw, 0)) * Forward;
                var flat = Vec.Of(aside.x, 0, aside.z);
                var flatLength = Vec.Length(flat);
                flat = flatLength > 1e-5f ? flat / flatLength : Zero;
                // Back from the eyes along the view, pulled in where the world is in the way.
                var camera = focus - aside * _distance + Up * FollowUp;
                var reach = camera - focus;
                var length = Vec.Length(reach);
                // Casts a 0.2-radius sphere from the focus toward the camera. A hit pulls the
                // camera in to the hit distance, but never closer than 0.3.
                var clear = Physics.SphereCast(focus, 0.2f, reach / length, out var hit, length, LayerManager.MASK_WORLD)
                    ? Math.Max(0.3f, hit.distance)
                    : length;
                _clear = steady
                    ? Mathf.Lerp(_clear, clear, 1 - Mathf.Exp((clear < _clear ? -25f : -3f) * dt))
                    : clear;
                var reached = focus + reach / length * Math.Min(_clear, length);
                target = steady ? Vector3.Lerp(_shown, reached, 1 - Mathf.Exp(-12f * dt)) : reached;
                heading = chase
                    ? Quaternion.Euler(Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(held, -1, 1)) * Mathf.Rad2Deg, -60, 60), _heading, 0)
                    : Quaternion.LookRotation(focus + flat * 1.5f - camera);
                break;
            }
        }

        if (_placed)
        {
            // A change of view or aim glides from the shown pose when the new target is within 25
            // units; farther away it cuts.
            if ((mode != _lastMode || aim != _lastAim) && Vector3.Distance(_shown, target) < GlideFarthest)
            {
                _glide = 0;
                _glideFrom = _shown;
                _glideTurn = _shownTurn;
            }
            else if (mode != _lastMode || aim != _lastAim)
                _glide = 1;
        }
        _lastMode = mode;
        _lastAim = aim;
        if (_snap)
        {
            _snap = false;
            _glide = 1;
        }
        if (_glide < 1)
        {
            // Progress rises by dt / 0.45, eased by a smoothstep. The end point is the new view's
            // pose, recomputed each frame, so the glide follows a moving target.
            _glide = Math.Min(1, _glide + dt / GlideSeconds);
            var k = Ease.Smoothstep(_glide);
            target = Vector3.Lerp(_glideFrom, target, k);
            heading = Quaternion.Slerp(_glideTurn, heading, k);
        }

        // Outside the free view, a point one unit above the shown pose is passed to the lease as
        // its third argument; otherwise null.
        lease.Look(target, heading, placed && Mode != ViewMode.Free ? player + Up : null);

        if (mode == ViewMode.Eye)
            FirstPerson.Frame(target, heading, track.State, follow, clock.PositionMs,
                Replayer.Pending.Header.Players, dt);

        _shown = target;
        _shownTurn = heading;
        _placed = true;
    }

    /// The pose's named locomotion, `0` when there is no status.
    private static int Locomotion(byte[]? status)
    {
        if (status == null) return 0;
        // Reads past the first value of the status payload and returns the second.
        var reader = new PayloadReader(status);
        reader.U();
        return (int)reader.U();
    }
}
