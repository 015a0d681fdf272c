// Replacement for the plug-in maker's ForgeCore library, written from the plug-in's calls.
// Input and camera leases: a mod takes the game's input (blocks actions, presses them itself) or the game's
// camera (puts it where it wants every frame) until it disposes the lease. The raw input is set by the host
// (SetHeld/SetAxis); the game stand-in asks GameSees/GameAxis what it may act on.
using UnityEngine;

namespace ForgeCore
{
    public enum InputAction { Fire, Aim, Reload, Jump, Crouch, Run, Use, UiPause, LookHorizontal, LookVertical, MoveHorizontal, MoveVertical }

    public sealed class InputLease : IDisposable
    {
        private static readonly List<InputLease> Leases = new();
        private static readonly HashSet<InputAction> RawHeld = new();
        private static readonly Dictionary<InputAction, float> RawAxes = new();

        public string Owner { get; }
        public bool Disposed { get; private set; }
        private readonly HashSet<InputAction> _blocked = new();
        private readonly HashSet<InputAction> _pressed = new();
        // Presses that were released this frame as a click (a press the game should see once).
        private readonly List<(InputAction Action, bool Click)> _released = new();

        private InputLease(string owner) => Owner = owner;

        public static InputLease Take(string owner)
        {
            var lease = new InputLease(owner);
            lock (Leases) Leases.Add(lease);
            return lease;
        }

        public static IReadOnlyList<InputLease> Active
        {
            get { lock (Leases) return Leases.ToArray(); }
        }

        public void Block(params InputAction[] actions)
        {
            foreach (var action in actions) _blocked.Add(action);
        }

        public void Press(InputAction action)
        {
            if (!Disposed) _pressed.Add(action);
        }

        public void Release(InputAction action, bool click = true)
        {
            if (_pressed.Remove(action)) _released.Add((action, click));
        }

        public bool Blocks(InputAction action) => !Disposed && _blocked.Contains(action);
        public bool Presses(InputAction action) => !Disposed && _pressed.Contains(action);
        public IReadOnlyCollection<InputAction> Pressed => _pressed;

        public void Dispose()
        {
            if (Disposed) return;
            Disposed = true;
            _pressed.Clear();
            _blocked.Clear();
            lock (Leases) Leases.Remove(this);
        }

        // The host's raw input (the player's keys and mouse).
        public static void SetHeld(InputAction action, bool held)
        {
            lock (RawHeld)
                if (held) RawHeld.Add(action);
                else RawHeld.Remove(action);
        }

        public static void SetAxis(InputAction action, float value)
        {
            lock (RawAxes) RawAxes[action] = value;
        }

        // Whether the action is held: by the player, or pressed by a lease.
        public static bool Held(InputAction action)
        {
            lock (RawHeld)
                if (RawHeld.Contains(action)) return true;
            return Active.Any(l => l.Presses(action));
        }

        // The raw axis value, readable while the action is blocked.
        public static float Axis(InputAction action)
        {
            lock (RawAxes) return RawAxes.TryGetValue(action, out var value) ? value : 0f;
        }

        // What the game acts on: a blocked action only through a lease's own press.
        public static bool GameSees(InputAction action)
        {
            var leases = Active;
            if (leases.Any(l => l.Presses(action))) return true;
            if (leases.Any(l => l.Blocks(action))) return false;
            lock (RawHeld) return RawHeld.Contains(action);
        }

        public static float GameAxis(InputAction action) => Active.Any(l => l.Blocks(action)) ? 0f : Axis(action);
    }

    public sealed class CameraLease : IDisposable
    {
        private static readonly List<CameraLease> Leases = new();

        public string Owner { get; }
        public bool Disposed { get; private set; }
        public bool HasLook { get; private set; }
        public Vector3 Position { get; private set; }
        public Quaternion Rotation { get; private set; } = Quaternion.identity;
        public Vector3? Focus { get; private set; }
        public int Looks { get; private set; }

        private CameraLease(string owner) => Owner = owner;

        public static CameraLease Take(string owner)
        {
            var lease = new CameraLease(owner);
            lock (Leases) Leases.Add(lease);
            return lease;
        }

        // The lease that has the camera now (the latest taken and not disposed), or null.
        public static CameraLease? Current
        {
            get { lock (Leases) return Leases.Count == 0 ? null : Leases[^1]; }
        }

        // Puts the game camera at pos looking along rot; focus is the point the view follows, if any.
        public void Look(Vector3 pos, Quaternion rot, Vector3? focus)
        {
            if (Disposed) return;
            Position = pos;
            Rotation = rot;
            Focus = focus;
            HasLook = true;
            Looks++;
            if (Current == this && Camera.main is { } camera && camera != null)
                camera.transform.SetPositionAndRotation(pos, rot);
        }

        public void Dispose()
        {
            if (Disposed) return;
            Disposed = true;
            lock (Leases) Leases.Remove(this);
        }
    }
}
