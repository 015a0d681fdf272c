// Replacement for the plug-in maker's ForgeUI library: key actions bound to chords, written from the plug-in's
// calls. They read UnityEngine.Input (the host's keys) once per frame; UIKit.PressKey/HoldKey feed Input.
using UnityEngine;

namespace ForgeUI
{
    // Toggle and OnDown act on the press; WhileHeld acts once the chord has been held a moment.
    public enum KeyMode { Toggle, OnDown, WhileHeld }

    public sealed class KeyChord
    {
        public string Key { get; }
        public bool Shift { get; }
        public bool Ctrl { get; }
        public bool Alt { get; }
        public KeyCode Code { get; }

        KeyChord(string key, bool shift, bool ctrl, bool alt)
        {
            Key = key;
            Shift = shift;
            Ctrl = ctrl;
            Alt = alt;
            Code = Enum.TryParse<KeyCode>(key, true, out var code) ? code : KeyCode.None;
        }

        // "Shift+LeftArrow", "Ctrl+Alt+K", "Mouse0".
        public static KeyChord Parse(string text)
        {
            bool shift = false, ctrl = false, alt = false;
            string key = "";
            foreach (var raw in (text ?? "").Split('+'))
            {
                var part = raw.Trim();
                if (part.Equals("Shift", StringComparison.OrdinalIgnoreCase)) shift = true;
                else if (part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) || part.Equals("Control", StringComparison.OrdinalIgnoreCase)) ctrl = true;
                else if (part.Equals("Alt", StringComparison.OrdinalIgnoreCase)) alt = true;
                else if (part.Length > 0) key = part;
            }
            if (key.Length == 0)
                key = shift ? "LeftShift" : ctrl ? "LeftControl" : alt ? "LeftAlt" : "None";
            var chord = new KeyChord(key, shift, ctrl, alt);
            return chord.Code != KeyCode.None
                ? new KeyChord(chord.Code.ToString(), shift && !IsShift(chord.Code), ctrl && !IsCtrl(chord.Code), alt && !IsAlt(chord.Code))
                : chord;
        }

        internal static bool IsShift(KeyCode k) => k is KeyCode.LeftShift or KeyCode.RightShift;
        internal static bool IsCtrl(KeyCode k) => k is KeyCode.LeftControl or KeyCode.RightControl;
        internal static bool IsAlt(KeyCode k) => k is KeyCode.LeftAlt or KeyCode.RightAlt;

        // Whether the key is down with exactly these modifiers (the key's own kind of modifier aside).
        internal bool Down()
        {
            if (Code == KeyCode.None || !Input.GetKey(Code)) return false;
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            return (IsShift(Code) || shift == Shift) && (IsCtrl(Code) || ctrl == Ctrl) && (IsAlt(Code) || alt == Alt);
        }

        internal IEnumerable<KeyCode> Codes()
        {
            if (Shift) yield return KeyCode.LeftShift;
            if (Ctrl) yield return KeyCode.LeftControl;
            if (Alt) yield return KeyCode.LeftAlt;
            if (Code != KeyCode.None) yield return Code;
        }

        public string Text => string.Join("+", Parts());

        IEnumerable<string> Parts()
        {
            if (Ctrl) yield return "Ctrl";
            if (Alt) yield return "Alt";
            if (Shift) yield return "Shift";
            yield return KeyName(Code, Key);
        }

        static string KeyName(KeyCode code, string key) => code switch
        {
            KeyCode.Mouse0 => "Left Mouse",
            KeyCode.Mouse1 => "Right Mouse",
            KeyCode.Mouse2 => "Middle Mouse",
            KeyCode.Mouse3 => "Mouse 4",
            KeyCode.Mouse4 => "Mouse 5",
            KeyCode.Mouse5 => "Mouse 6",
            KeyCode.Mouse6 => "Mouse 7",
            >= KeyCode.Alpha0 and <= KeyCode.Alpha9 => ((int)(code - KeyCode.Alpha0)).ToString(),
            KeyCode.LeftArrow => "Left",
            KeyCode.RightArrow => "Right",
            KeyCode.UpArrow => "Up",
            KeyCode.DownArrow => "Down",
            KeyCode.LeftBracket => "[",
            KeyCode.RightBracket => "]",
            KeyCode.Comma => ",",
            KeyCode.Period => ".",
            KeyCode.Slash => "/",
            KeyCode.Return => "Enter",
            KeyCode.Escape => "Esc",
            KeyCode.LeftShift or KeyCode.RightShift => "Shift",
            KeyCode.LeftControl or KeyCode.RightControl => "Ctrl",
            KeyCode.LeftAlt or KeyCode.RightAlt => "Alt",
            KeyCode.None => key,
            _ => code.ToString(),
        };

        public override string ToString() => Text;
    }

    public sealed class KeyAction
    {
        public UIKitMod Mod { get; }
        public string ActionName { get; }
        public string LabelKey { get; }
        public string GroupKey { get; }
        public KeyMode Mode { get; }
        public string Context { get; }
        public KeyChord Chord { get; private set; }

        bool _pressed, _held, _released, _wasHeld;
        float _downSince = -1f;

        // How long a WhileHeld chord is held before it counts.
        public static float HoldSeconds = 0.25f;

        internal KeyAction(UIKitMod mod, string name, string labelKey, string groupKey, KeyChord chord, KeyMode mode, string context)
        {
            Mod = mod;
            ActionName = name;
            LabelKey = labelKey;
            GroupKey = groupKey;
            Chord = chord;
            Mode = mode;
            Context = context;
        }

        // The binding as the player reads it, e.g. "Shift+Left".
        public string Name => Chord.Text;

        public string Label => Mod.Text(LabelKey);

        public void Rebind(string chord) => Chord = KeyChord.Parse(chord);

        public bool Pressed { get { UIKit.Sync(); return _pressed; } }
        public bool Held { get { UIKit.Sync(); return _held; } }
        public bool Released { get { UIKit.Sync(); return _released; } }

        // Worked out once per frame, from the keys as they are at the frame's first look.
        internal void Update(float now, bool justDown)
        {
            bool down = Chord.Down();
            bool held;
            if (Mode == KeyMode.WhileHeld)
            {
                if (!down) _downSince = -1f;
                else if (_downSince < 0f) _downSince = now;
                held = down && now - _downSince >= HoldSeconds;
                _pressed = held && !_wasHeld;
            }
            else
            {
                held = down;
                _pressed = down && (justDown || !_wasHeld);
            }
            _released = _wasHeld && !held;
            _held = held;
            _wasHeld = held;
        }
    }
}
