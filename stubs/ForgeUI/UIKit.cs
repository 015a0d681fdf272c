// Replacement for the plug-in maker's ForgeUI library (its UI kit), written from the plug-in's calls.
// It draws nothing: it keeps what the plug-in builds and draws so the host example can print it, click it and
// press its keys (see UIKit.Describe, Click, OpenScreen, PressKey, HoldKey, ReleaseKey).
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ForgeUI
{
    public static partial class UIKit
    {
        internal static readonly List<UIKitMod> Mods = new();

        // Canvas units of the screen's safe border.
        public static float SafeMargin = 24f;

        // Display names of enemies by asset name, filled by the host; unknown names give null.
        public static readonly Dictionary<string, string> EnemyNames = new(StringComparer.Ordinal);

        public static string? EnemyName(string assetName) =>
            assetName != null && EnemyNames.TryGetValue(assetName, out var name) ? name : null;

        static readonly Color[] PlayerColours =
        {
            new(0.93f, 0.36f, 0.36f, 1f), new(0.36f, 0.62f, 0.96f, 1f),
            new(0.46f, 0.86f, 0.46f, 1f), new(0.96f, 0.80f, 0.30f, 1f),
        };

        public static Color PlayerColour(int slot) =>
            slot >= 0 && slot < PlayerColours.Length ? PlayerColours[slot] : new Color(1f, 1f, 1f, 1f);

        // One registry per mod; its text table is texts.txt beside the calling assembly.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static UIKitMod Mod(string id)
        {
            var found = Mods.Find(m => m.Id == id);
            if (found != null) return found;
            if (Mods.Count == 0) ForgeCore.Frame.OnUpdate("ForgeUI", Sync);
            var mod = new UIKitMod(id);
            string? dir = null;
            try { dir = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location); } catch (Exception) { }
            foreach (var folder in new[] { dir, AppContext.BaseDirectory })
            {
                if (string.IsNullOrEmpty(folder)) continue;
                var file = Path.Combine(folder, "texts.txt");
                if (File.Exists(file)) { mod.LoadTexts(file); break; }
            }
            Mods.Add(mod);
            return mod;
        }

        // The warden intel line the game shows; the host raises it with Show.
        public static class Intel
        {
            public static event Action? Changed;
            public static string Text { get; private set; } = "";
            public static float Duration { get; private set; }
            public static bool IsSubObjective { get; private set; }

            public static void Show(string text, float duration, bool subObjective = false)
            {
                Text = text;
                Duration = duration;
                IsSubObjective = subObjective;
                Changed?.Invoke();
            }
        }

        static readonly Regex Markup = new(@"</?(color|b|i|u|s|size|alpha|mark|noparse|sup|sub|font|material|sprite|link)(=[^<>]*)?>",
            RegexOptions.IgnoreCase);

        internal static string Strip(string? text) => text == null ? "" : Markup.Replace(text, "");
    }

    public sealed class UIKitMod
    {
        public string Id { get; }
        public readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal);
        internal readonly List<MenuBarButton> MenuBar = new();
        internal readonly List<HudElement> Huds = new();
        internal readonly List<HudTimeline> Timelines = new();
        internal readonly List<GameHudHide> Hides = new();
        internal readonly List<CrosshairAttachment> Crosshairs = new();
        internal readonly List<KeyAction> Keys = new();
        internal readonly HashSet<string> TakenContexts = new(StringComparer.Ordinal);
        bool _hudAlone;

        internal UIKitMod(string id) => Id = id;

        // The game's own HUD yields while true; a level is on, so any menu screen has gone.
        public bool HudAlone
        {
            get => _hudAlone;
            set
            {
                _hudAlone = value;
                if (value && UIKit.OpenMenu?.Mod == this) UIKit.OpenMenu = null;
            }
        }

        // Lines `key = text`; `#` starts a comment; `\n` in a text is a line break.
        public void LoadTexts(string path)
        {
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                Texts[line[..eq].Trim()] = line[(eq + 1)..].Trim().Replace("\\n", "\n");
            }
            UITexts.Version++;
        }

        // A key missing from the table shows the key itself.
        public string Text(string key, params object[] args)
        {
            if (key == null || !Texts.TryGetValue(key, out var text)) return key ?? "";
            if (args == null || args.Length == 0) return text;
            try { return string.Format(CultureInfo.InvariantCulture, text, args); }
            catch (FormatException) { return text; }
        }

        public MenuBarButton AddMenuBarScreen(string id, UIText title, Action<MenuScreen> build)
        {
            var button = new MenuBarButton(this, id, title, build);
            MenuBar.Add(button);
            return button;
        }

        public HudElement? AddHud(string id, HudSlot slot, Action<HudElement> build)
        {
            var hud = new HudElement(id, slot);
            build?.Invoke(hud);
            Huds.Add(hud);
            return hud;
        }

        public HudTimeline? AddTimeline(string id)
        {
            var bar = new HudTimeline(id);
            Timelines.Add(bar);
            return bar;
        }

        public GameHudHide? HideGameHud(string id, GameHudPart part)
        {
            var hide = new GameHudHide(id, part);
            Hides.Add(hide);
            return hide;
        }

        public CrosshairAttachment? AddCrosshairAttachment(string id)
        {
            var aim = new CrosshairAttachment(id);
            Crosshairs.Add(aim);
            return aim;
        }

        public KeyAction AddKeyAction(string name, string labelKey, string groupKey, string defaultChord, KeyMode mode, string context)
        {
            var action = new KeyAction(this, name, labelKey, groupKey, KeyChord.Parse(defaultChord), mode, context);
            Keys.Add(action);
            return action;
        }

        // The game no longer sees the keys of this context.
        public void TakeGameInput(string context) => TakenContexts.Add(context);
    }

    // Text for a menu: a key of the owning mod's table with its arguments, or plain text.
    public sealed class UIText
    {
        public string? TextKey { get; }
        public object[] Args { get; }
        public string? PlainText { get; }

        UIText(string? key, object[] args, string? plain) { TextKey = key; Args = args; PlainText = plain; }

        public static UIText Key(string key, params object[] args) => new(key, args ?? Array.Empty<object>(), null);
        public static UIText Plain(string text) => new(null, Array.Empty<object>(), text ?? "");

        public string Resolve(UIKitMod? mod)
        {
            if (TextKey == null) return PlainText ?? "";
            mod ??= UIKit.Mods.Count > 0 ? UIKit.Mods[^1] : null;
            return mod != null ? mod.Text(TextKey, Args) : TextKey;
        }

        public override string ToString() => Resolve(null);
    }

    public static class UITexts
    {
        // Raised whenever a text table is (re)loaded, so cached texts are made again.
        public static int Version;
    }

    public static class MenuText
    {
        // The text as it reads, without rich-text markup.
        public static string Plain(string text) => UIKit.Strip(text);
    }

    public static class PlayerName
    {
        static readonly Regex ColourTag = new(@"<color=(#[0-9a-fA-F]{3,8}|[a-zA-Z]+)>", RegexOptions.IgnoreCase);

        public static string Plain(string name) => UIKit.Strip(name);
        public static string Rich(string name) => name ?? "";
        public static string? Colour(string name)
        {
            var match = name == null ? null : ColourTag.Match(name);
            return match != null && match.Success ? match.Groups[1].Value : null;
        }
    }

    public static class TimelineMath
    {
        // m:ss, or h:mm:ss from an hour on.
        public static string Clock(uint ms)
        {
            uint seconds = ms / 1000;
            uint h = seconds / 3600, m = seconds / 60 % 60, s = seconds % 60;
            return h > 0
                ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", h, m, s)
                : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", m, s);
        }
    }

    public static class Ease
    {
        public static float Smoothstep(float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            return t * t * (3f - 2f * t);
        }
    }

    // The game's localised texts, read from the game's own text table (Localization.Text).
    public static class GameText
    {
        public static string Read(uint id) => Localization.Text.Get(id);
        public static string Read(string? text) => text ?? "";
        public static string Read(Localization.LocalizedText? text)
        {
            if (text == null) return "";
            return text.Id != 0 && Localization.Text.TryGet(text.Id, out var known) ? known : text.UntranslatedText ?? "";
        }
    }

    public static class UIKitColors
    {
        public static Color MenuText = new(0.78f, 0.80f, 0.82f, 1f);
        public static Color MenuOver = new(1f, 1f, 1f, 1f);
        public static Color GameText = new(0.80f, 0.84f, 0.86f, 1f);
        public static Color Alert = new(0.92f, 0.26f, 0.22f, 1f);
        public static Color Warn = new(0.98f, 0.72f, 0.20f, 1f);
        public static Color Good = new(0.40f, 0.86f, 0.45f, 1f);
        public static Color Accent = new(0.35f, 0.78f, 0.95f, 1f);
        public static Color Bright = new(0.96f, 0.97f, 0.98f, 1f);
        public static Color Infection = new(0.62f, 0.90f, 0.35f, 1f);
        public static Color Downed = new(0.85f, 0.20f, 0.20f, 1f);
        public static Color Grabbed = new(0.80f, 0.45f, 0.95f, 1f);

        // Reads the colours again from the game's menu; these stay as they are.
        public static void Refresh() { }

        public static string Tint(string text, Color colour) =>
            "<color=#" + ColorUtility.ToHtmlStringRGBA(colour) + ">" + text + "</color>";

        public static Color Faded(Color colour, float alpha) => new(colour.r, colour.g, colour.b, colour.a * alpha);

        // 0 is bad, 1 is good: red through yellow to green.
        public static Color Level(float share)
        {
            share = Math.Clamp(share, 0f, 1f);
            return share < 0.5f ? Color.Lerp(Alert, Warn, share * 2f) : Color.Lerp(Warn, Good, (share - 0.5f) * 2f);
        }
    }

    public enum NoticeTone
    {
        Info,
        Neutral,
        Success,
        Warn,
        Warning = Warn,
        Error,
    }
}
