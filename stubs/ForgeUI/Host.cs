// Replacement for the plug-in maker's ForgeUI library: the host example's side of the kit. It stands in for the
// screen and the player's hands: Describe prints what is open and what the HUD drew last frame, Click presses a
// labelled button, tab, row or drawn HUD label, OpenScreen opens a menu-bar screen, PressKey/HoldKey/ReleaseKey
// work the keyboard through UnityEngine.Input. Frames are told apart by UnityEngine.Time.frameCount.
using System.Globalization;
using System.Text;
using UnityEngine;

namespace ForgeUI
{
    public static partial class UIKit
    {
        // The menu-bar screen now open, if any.
        public static MenuScreen? OpenMenu { get; internal set; }

        static int _frame = int.MinValue;
        static bool _clickPending;
        static int _clickFrame = int.MinValue;
        static readonly List<(KeyCode[] Keys, int Armed)> Taps = new();
        static readonly HashSet<KeyCode> WasDown = new();

        internal static bool ClickNow => _clickFrame == Time.frameCount;

        // Called each frame (a ForgeCore frame callback) and by every read from inside a frame: the first call of
        // a frame moves the kit's input on.
        internal static void Sync()
        {
            int frame = Time.frameCount;
            if (frame == _frame) return;
            _frame = frame;
            for (int i = Taps.Count - 1; i >= 0; i--)
            {
                if (Taps[i].Armed < 0) Taps[i] = (Taps[i].Keys, frame);
                else if (Taps[i].Armed < frame)
                {
                    foreach (var key in Taps[i].Keys) Input.Release(key);
                    Taps.RemoveAt(i);
                }
            }
            if (_clickPending)
            {
                _clickPending = false;
                _clickFrame = frame;
            }
            HudPointer.PopupsLast = HudPointer.PopupsThis;
            HudPointer.PopupsThis = new List<HudBox>();
            HudPointer.PopupDepth = 0;
            (HudPointer.HoverLast, HudPointer.HoverThis) = (HudPointer.HoverThis, HudPointer.HoverLast);
            HudPointer.HoverThis.Clear();
            bool ctrl = JustDown(KeyCode.LeftControl) || JustDown(KeyCode.RightControl);
            if (ctrl)
                foreach (var toggle in HudPointer.Toggles)
                    if (toggle.Enabled) toggle.Flip();
            float now = Time.unscaledTime;
            foreach (var mod in Mods)
                foreach (var action in mod.Keys)
                    action.Update(now, JustDown(action.Chord.Code));
            WasDown.Clear();
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
                if (key != KeyCode.None && Input.GetKey(key)) WasDown.Add(key);
        }

        // Down now and not at the last frame's look.
        static bool JustDown(KeyCode key) => key != KeyCode.None && Input.GetKey(key) && !WasDown.Contains(key);

        // Host calls between frames: taps already seen by a frame are let go.
        static void SettleTaps()
        {
            int frame = Time.frameCount;
            for (int i = Taps.Count - 1; i >= 0; i--)
                if (Taps[i].Armed >= 0 && Taps[i].Armed <= frame)
                {
                    foreach (var key in Taps[i].Keys) Input.Release(key);
                    Taps.RemoveAt(i);
                }
        }

        // ---- keys ----

        // Presses a chord ("Space", "Shift+LeftArrow", "Mouse1") for one frame. True when a key action is bound to it.
        public static bool PressKey(string chord)
        {
            SettleTaps();
            var keys = KeyChord.Parse(chord).Codes().ToArray();
            foreach (var key in keys) Input.Press(key);
            Taps.Add((keys, -1));
            return BoundTo(chord).Count > 0;
        }

        public static bool PressKey(KeyCode key) => PressKey(key.ToString());

        // Keeps a chord down until ReleaseKey.
        public static void HoldKey(string chord)
        {
            SettleTaps();
            foreach (var key in KeyChord.Parse(chord).Codes()) Input.Press(key);
        }

        public static void ReleaseKey(string chord)
        {
            SettleTaps();
            foreach (var key in KeyChord.Parse(chord).Codes()) Input.Release(key);
        }

        static List<KeyAction> BoundTo(string chord)
        {
            var c = KeyChord.Parse(chord);
            var found = new List<KeyAction>();
            foreach (var mod in Mods)
                foreach (var action in mod.Keys)
                    if (action.Chord.Code == c.Code && action.Chord.Shift == c.Shift && action.Chord.Ctrl == c.Ctrl && action.Chord.Alt == c.Alt)
                        found.Add(action);
            return found;
        }

        // Every registered key action: name, binding and what it is for.
        public static string DescribeKeys()
        {
            var text = new StringBuilder();
            foreach (var mod in Mods)
                foreach (var action in mod.Keys)
                    text.Append(action.ActionName).Append(" = ").Append(action.Name).Append("  (").Append(action.Mode)
                        .Append(") ").Append(action.Label).Append('\n');
            return text.ToString().TrimEnd('\n');
        }

        // ---- pointer ----

        public static void PointAt(float x, float y)
        {
            HudPointer.Placed = true;
            HudPointer.X = x;
            HudPointer.Y = y;
        }

        // ---- screens ----

        public static IEnumerable<MenuBarButton> MenuBar => Mods.SelectMany(m => m.MenuBar);

        // Opens a menu-bar screen by its id or its title.
        public static bool OpenScreen(string name)
        {
            foreach (var button in MenuBar)
                if (Same(button.Id, name) || Same(button.Title.Resolve(button.Mod), name))
                    return button.Open();
            return false;
        }

        public static void CloseScreen() => OpenMenu = null;

        // Asks every visible timeline to seek to a time.
        public static void Seek(uint ms)
        {
            foreach (var mod in Mods)
                foreach (var bar in mod.Timelines)
                    if (bar.Visible) bar.Seek?.Invoke(ms);
        }

        static bool Same(string a, string b) =>
            string.Equals(Clean(a), Clean(b), StringComparison.OrdinalIgnoreCase);

        static string Clean(string? text) => Strip(text).Replace('\n', ' ').Trim();

        // ---- clicking ----

        sealed record Target(string Label, Func<bool> Run);

        // Clicks the nth thing (1 = first) that carries the label: exact text first, then text starting with it,
        // then text holding it. Menu items run at once; a HUD label is clicked by the pointer in the next frame.
        // False when nothing carries the label, or it is disabled.
        public static bool Click(string label, int nth = 1)
        {
            SettleTaps();
            var targets = Targets();
            string wanted = Clean(label);
            var tiers = new Func<string, bool>[]
            {
                t => string.Equals(t, wanted, StringComparison.OrdinalIgnoreCase),
                t => t.StartsWith(wanted, StringComparison.OrdinalIgnoreCase),
                t => t.Contains(wanted, StringComparison.OrdinalIgnoreCase),
            };
            if (wanted.Length == 0) return false;
            foreach (var tier in tiers)
            {
                int seen = 0;
                foreach (var target in targets)
                    if (tier(Clean(target.Label)) && ++seen == nth)
                    {
                        bool ran = target.Run();
                        if (ran) HudPointer.ButtonSound?.Invoke(HudPointer.ButtonSoundKind.Confirm);
                        return ran;
                    }
            }
            return false;
        }

        static List<Target> Targets()
        {
            var list = new List<Target>();
            var screen = OpenMenu;
            if (screen != null)
            {
                screen.DropOldToasts();
                foreach (var toast in screen.Toasts)
                    if (toast.Button != null)
                    {
                        var t = toast;
                        list.Add(new Target(t.Button!.Resolve(screen.Mod), () =>
                        {
                            screen.Toasts.Remove(t);
                            t.OnButton?.Invoke();
                            return true;
                        }));
                    }
                foreach (var tab in screen.Tabs)
                    if (!tab.IsLabel && tab.OnClick != null)
                    {
                        var t = tab;
                        list.Add(new Target(t.Text.Resolve(screen.Mod), () => { t.OnClick!(); return true; }));
                    }
                foreach (var window in screen.Windows.ToList())
                    foreach (var b in window.ButtonItems)
                        AddButton(list, screen, b);
                foreach (var window in screen.Windows.ToList())
                    foreach (var item in window.Items)
                    {
                        var it = item;
                        if (it.Kind == MenuScreenWindow.Kind.Header && it.OnColumn != null)
                            for (int i = 0; i < it.Cells.Length; i++)
                            {
                                int column = i;
                                list.Add(new Target(it.Cells[i], () => { it.OnColumn!(column); return true; }));
                            }
                        else if (it.Kind == MenuScreenWindow.Kind.Row && it.OnClick != null)
                            foreach (var cell in it.Cells)
                                list.Add(new Target(cell, () => { it.OnClick!(); return true; }));
                        else if (it.Kind == MenuScreenWindow.Kind.Entry && it.OnClick != null && it.Lines != null)
                            foreach (var line in it.Lines)
                                foreach (var cell in line.Cells)
                                    list.Add(new Target(cell, () => { it.OnClick!(); return true; }));
                    }
            }
            foreach (var hud in VisibleHuds())
                foreach (var canvas in hud.Canvases.OrderByDescending(c => c.Order))
                {
                    foreach (var item in canvas.Items.Where(i => i.Kind == HudCanvas.Kind.Button).Concat(canvas.Items.Where(i => i.Kind == HudCanvas.Kind.Text)))
                    {
                        var it = item;
                        list.Add(new Target(it.Text, () =>
                        {
                            if (!it.Enabled) return false;
                            PointAt(it.CentreX, it.Y);
                            _clickPending = true;
                            return true;
                        }));
                    }
                }
            foreach (var mod in Mods)
                foreach (var bar in mod.Timelines)
                    if (bar.Visible)
                    {
                        var b = bar;
                        foreach (var label in new[] { b.Playing ? "Pause" : "Play", b.PreviousLabel, b.NextLabel, "-5s", "+5s", "<|", "|>" })
                            list.Add(new Target(label, () => b.ClickLabel(label)));
                        foreach (var mark in b.Marks)
                        {
                            var m = mark;
                            list.Add(new Target(m.Text, () => { b.SeekMark?.Invoke(m.Ms); return true; }));
                        }
                    }
            foreach (var button in MenuBar)
            {
                var b = button;
                list.Add(new Target(b.Title.Resolve(b.Mod), b.Open));
            }
            return list;
        }

        static void AddButton(List<Target> list, MenuScreen screen, MenuScreenWindow.ButtonItem b)
        {
            if (b.ConfirmId != null && MenuScreenWindow.Confirming.Contains(b.ConfirmId))
            {
                list.Add(new Target(b.Confirm!.Resolve(screen.Mod), () =>
                {
                    MenuScreenWindow.Confirming.Remove(b.ConfirmId);
                    b.OnClick?.Invoke();
                    return true;
                }));
                list.Add(new Target(b.Cancel!.Resolve(screen.Mod), () => MenuScreenWindow.Confirming.Remove(b.ConfirmId)));
                return;
            }
            list.Add(new Target(b.Label.Resolve(screen.Mod), () =>
            {
                if (!b.Enabled) return false;
                if (b.ConfirmId != null) MenuScreenWindow.Confirming.Add(b.ConfirmId);
                else b.OnClick?.Invoke();
                return true;
            }));
        }

        static IEnumerable<HudElement> VisibleHuds() => Mods.SelectMany(m => m.Huds).Where(h => h.Visible);

        // ---- printing ----

        public static string Describe() => string.Join("\n", DescribeLines());

        // The open menu screen (or the menu bar), then each visible HUD as its last frame drew it, the timeline
        // and the game-HUD state, as plain text lines.
        public static List<string> DescribeLines()
        {
            var lines = new List<string>();
            var screen = OpenMenu;
            if (screen == null)
                lines.Add("Menu bar: " + string.Join("  ", MenuBar.Select(b => "[" + Clean(b.Title.Resolve(b.Mod)) + "]")));
            else
                DescribeMenu(screen, lines);
            foreach (var hud in VisibleHuds()) DescribeHud(hud, lines);
            foreach (var mod in Mods)
            {
                foreach (var bar in mod.Timelines)
                    if (bar.Visible) DescribeTimeline(bar, lines);
                foreach (var hide in mod.Hides)
                    if (hide.Active) lines.Add("Game HUD hidden (" + hide.Part + ")");
                foreach (var aim in mod.Crosshairs)
                    if (aim.Visible) lines.Add("Crosshair " + aim.Id + ": " + (aim.Dot ? "dot" : "") + (aim.Ring ? " ring" : ""));
            }
            return lines;
        }

        static void DescribeMenu(MenuScreen screen, List<string> lines)
        {
            var mod = screen.Mod;
            lines.Add("== " + Clean(screen.Button.Title.Resolve(mod)) + " ==");
            screen.DropOldToasts();
            foreach (var toast in screen.Toasts)
                lines.Add("! " + toast.Tone + ": " + Clean(toast.Text.Resolve(mod))
                    + (toast.Button != null ? "  [" + Clean(toast.Button.Resolve(mod)) + "]" : ""));
            if (screen.Tabs.Count > 0)
                lines.Add("Tabs: " + string.Join("  ", screen.Tabs.Select(t =>
                {
                    string text = Clean(t.Text.Resolve(mod));
                    return t.IsLabel ? text : "[" + text + "]" + (t.Selected ? "*" : "");
                })));
            foreach (var window in screen.Windows)
            {
                lines.Add("-- " + Clean(window.Title.Resolve(mod)) + " --");
                foreach (var item in window.Items)
                {
                    switch (item.Kind)
                    {
                        case MenuScreenWindow.Kind.Header:
                            lines.Add("  " + string.Join(" | ", item.Cells.Select((c, i) =>
                                item.OnColumn != null ? "[" + Clean(c) + "]" : Clean(c))));
                            break;
                        case MenuScreenWindow.Kind.Row:
                            lines.Add((item.Selected ? "> " : "  ") + Cells(item.Cells));
                            break;
                        case MenuScreenWindow.Kind.Entry:
                            bool first = true;
                            foreach (var line in item.Lines ?? new List<MenuScreenWindow.MenuLine>())
                            {
                                lines.Add((first ? item.Selected ? "> " : "- " : "    ") + Cells(line.Cells));
                                first = false;
                            }
                            break;
                        case MenuScreenWindow.Kind.Field:
                            lines.Add("  " + Clean(item.Cells[0]) + ": " + Clean(item.Cells[1]));
                            break;
                        case MenuScreenWindow.Kind.Paragraph:
                            foreach (var part in Clean(item.Cells[0]).Split('\n')) lines.Add("  " + part);
                            break;
                        case MenuScreenWindow.Kind.Tooltip:
                            lines.Add("  (?) " + Clean(item.Cells[0]) + ": " + Strip(item.Cells[1]).Replace("\n", " / ").Trim());
                            break;
                    }
                }
                int columns = Math.Max(window.ButtonWeights.Length, window.ButtonItems.Count == 0 ? 0 : window.ButtonItems.Max(b => b.Column) + 1);
                var byColumn = Enumerable.Range(0, columns).Select(c => window.ButtonItems.Where(b => b.Column == c).ToList()).ToList();
                int rows = byColumn.Count == 0 ? 0 : byColumn.Max(c => c.Count);
                for (int r = 0; r < rows; r++)
                    lines.Add("  " + string.Join("  ", byColumn.Where(c => r < c.Count).Select(c => ButtonText(c[r], mod))));
                foreach (var b in window.ButtonItems)
                    if (!b.Enabled && b.Tip != null)
                        lines.Add("  (?) " + Clean(b.Label.Resolve(mod)) + ": " + Clean(b.Tip.Resolve(mod)));
            }
        }

        static string ButtonText(MenuScreenWindow.ButtonItem b, UIKitMod mod)
        {
            if (b.ConfirmId != null && MenuScreenWindow.Confirming.Contains(b.ConfirmId))
                return "[" + Clean(b.Confirm!.Resolve(mod)) + "] [" + Clean(b.Cancel!.Resolve(mod)) + "]";
            string label = Clean(b.Label.Resolve(mod));
            return b.Enabled ? "[" + label + "]" : "[" + label + "](disabled)";
        }

        static string Cells(IEnumerable<string> cells) =>
            string.Join(" | ", cells.Select(Clean).Where(c => c.Length > 0));

        static void DescribeHud(HudElement hud, List<string> lines)
        {
            lines.Add("== HUD " + hud.Id + " ==");
            foreach (var canvas in hud.Canvases.OrderBy(c => c.Order))
            {
                var items = canvas.Items.Where(i => i.Kind != HudCanvas.Kind.Shape && Clean(i.Text).Length > 0)
                    .OrderByDescending(i => i.Y).ThenBy(i => i.CentreX - i.Width / 2f).ToList();
                if (items.Count == 0) continue;
                string layer = canvas.Order < 0 ? "below" : canvas.Order > 0 ? "above" : "main";
                lines.Add("-- " + layer + " --");
                int start = 0;
                while (start < items.Count)
                {
                    float y = items[start].Y;
                    int end = start;
                    while (end < items.Count && Math.Abs(items[end].Y - y) <= 6f) end++;
                    var row = items.GetRange(start, end - start).OrderBy(i => i.CentreX - i.Width / 2f).Select(i =>
                        i.Kind == HudCanvas.Kind.Button
                            ? "[" + Clean(i.Text) + "]" + (i.On ? "*" : "") + (i.Enabled ? "" : "(disabled)")
                            : Clean(i.Text));
                    lines.Add("  " + string.Join("  ", row));
                    start = end;
                }
            }
            foreach (var hints in hud.Hints)
                if (hints.Shown && hints.Parts.Length > 0) lines.Add("  hints: " + hints.Line());
        }

        static void DescribeTimeline(HudTimeline bar, List<string> lines)
        {
            lines.Add("== Timeline " + TimelineMath.Clock(bar.PositionMs) + " / " + TimelineMath.Clock(bar.DurationMs) + "  "
                + (bar.Playing ? "playing" : "paused") + "  x" + bar.Speed.ToString("0.##", CultureInfo.InvariantCulture) + " ==");
            lines.Add("  [" + (bar.Playing ? "Pause" : "Play") + "] [" + bar.PreviousLabel + "] [" + bar.NextLabel + "] [-5s] [+5s] [<|] [|>]"
                + (bar.Lanes.Length > 0 ? "   lanes: " + string.Join(" | ", bar.Lanes) : ""));
            const int most = 40;
            foreach (var mark in bar.Marks.OrderBy(m => m.Ms).Take(most))
            {
                string lane = mark.Lane >= 0 && mark.Lane < bar.Lanes.Length ? bar.Lanes[mark.Lane] : mark.Lane.ToString(CultureInfo.InvariantCulture);
                lines.Add("  " + TimelineMath.Clock(mark.Ms) + " " + lane + ": " + Clean(mark.Text));
            }
            if (bar.Marks.Count > most) lines.Add("  ... " + (bar.Marks.Count - most) + " more marks");
            if (bar.Spans.Count > 0)
                lines.Add("  spans: " + string.Join("  ", bar.Spans.Select(s => TimelineMath.Clock(s.From) + "-" + TimelineMath.Clock(s.To))));
        }
    }
}
