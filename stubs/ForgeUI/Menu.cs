// Replacement for the plug-in maker's ForgeUI library: menu-bar screens, written from the plug-in's calls.
// A screen is kept as a model of tabs, windows, rows, fields, buttons and toasts; UIKit.Describe prints it and
// UIKit.Click runs the callback of what carries a label.
using UnityEngine;

namespace ForgeUI
{
    public sealed class MenuBarButton
    {
        public UIKitMod Mod { get; }
        public string Id { get; }
        public UIText Title { get; }
        internal readonly Action<MenuScreen> Build;

        internal MenuBarButton(UIKitMod mod, string id, UIText title, Action<MenuScreen> build)
        {
            Mod = mod;
            Id = id;
            Title = title;
            Build = build;
        }

        // Opens this screen in the menu, built afresh; refused while a level has the game's HUD. The kit's
        // screens sit on the game's settings page, so the game's menu turns to it.
        public bool Open()
        {
            if (Mod.HudAlone) return false;
            GuiManager.MainMenuLayer?.ChangePage(eCM_MenuPage.SettingsPage);
            var screen = new MenuScreen(this);
            UIKit.OpenMenu = screen;
            screen.Rebuild();
            return true;
        }
    }

    public sealed class MenuScreen
    {
        internal sealed class Tab
        {
            public UIText Text = null!;
            public bool Selected, IsLabel;
            public Action? OnClick;
        }

        internal sealed class ToastItem
        {
            public UIText Text = null!;
            public NoticeTone Tone;
            public float Until;
            public UIText? Button;
            public Action? OnButton;
        }

        public MenuBarButton Button { get; }
        public UIKitMod Mod => Button.Mod;
        internal readonly List<Tab> Tabs = new();
        internal readonly List<MenuScreenWindow> Windows = new();
        internal readonly List<ToastItem> Toasts = new();
        internal float Fill = 1920f;
        bool _building, _again;

        internal MenuScreen(MenuBarButton button) => Button = button;

        internal static float Now => Time.unscaledTime;

        // Clears the tabs and windows and runs the build again; toasts stay for their time.
        public void Rebuild()
        {
            if (_building) { _again = true; return; }
            _building = true;
            try
            {
                do
                {
                    _again = false;
                    Tabs.Clear();
                    Windows.Clear();
                    Button.Build(this);
                } while (_again);
            }
            finally { _building = false; }
        }

        public void Toast(UIText text, NoticeTone tone, float seconds, UIText? button = null, Action? onButton = null) =>
            Toasts.Add(new ToastItem { Text = text, Tone = tone, Until = Now + seconds, Button = button, OnButton = onButton });

        public void FillScreen(float width) => Fill = width;

        // The width left for a list beside a detail window, never below the list's least width.
        public float RoomAcross(float detailWidth, float minListWidth) => Math.Max(minListWidth, Fill - detailWidth - 24f);

        // Height kept free under the windows for the toasts.
        public float ToastRoom => 72f;

        public MenuScreenWindow AddWindow(UIText title, float width, float bottomRoom, bool scroll)
        {
            var window = new MenuScreenWindow(this, title, width, bottomRoom, scroll);
            Windows.Add(window);
            return window;
        }

        public void AddTab(UIText text, bool selected, Action? onClick, bool isLabel) =>
            Tabs.Add(new Tab { Text = text, Selected = selected, OnClick = onClick, IsLabel = isLabel });

        internal void DropOldToasts() => Toasts.RemoveAll(t => t.Until <= Now);
    }

    public sealed class MenuScreenWindow
    {
        public sealed class MenuLine
        {
            public string[] Cells { get; }
            public float[] Columns { get; }
            public int[] Right { get; }

            public MenuLine(string[] cells, float[] columns, int[] right)
            {
                Cells = cells ?? Array.Empty<string>();
                Columns = columns ?? Array.Empty<float>();
                Right = right ?? Array.Empty<int>();
            }
        }

        internal enum Kind { Row, Entry, Header, Field, Paragraph, Tooltip }

        internal sealed class Item
        {
            public Kind Kind;
            public string[] Cells = Array.Empty<string>();
            public List<MenuLine>? Lines;
            public Action? OnClick;
            public Action<int>? OnColumn;
            public int Marked = -1;
            public bool Selected;
        }

        internal sealed class ButtonItem
        {
            public UIText Label = null!;
            public Action? OnClick;
            public bool Primary, Enabled = true;
            public int Column;
            public UIText? Tip;
            public string? ConfirmId;
            public UIText? Confirm, Cancel;
        }

        public MenuScreen Screen { get; }
        public UIText Title { get; }
        public float Width { get; }
        public float BottomRoom { get; }
        public bool Scrolls { get; }
        internal readonly List<Item> Items = new();
        internal readonly List<ButtonItem> ButtonItems = new();
        internal float[] ButtonWeights = { 1f };
        float[] _columns = Array.Empty<float>();
        int[] _right = Array.Empty<int>();

        // Confirm buttons waiting for their second press, by id; kept across rebuilds.
        internal static readonly HashSet<string> Confirming = new(StringComparer.Ordinal);

        internal MenuScreenWindow(MenuScreen screen, UIText title, float width, float bottomRoom, bool scrolls)
        {
            Screen = screen;
            Title = title;
            Width = width;
            BottomRoom = bottomRoom;
            Scrolls = scrolls;
        }

        string Say(UIText text) => text.Resolve(Screen.Mod);

        public void Columns(float[] columns, params int[] rightAligned)
        {
            _columns = columns ?? Array.Empty<float>();
            _right = rightAligned ?? Array.Empty<int>();
        }

        public void AddRow(UIText text, Action? onClick = null, bool selected = false) =>
            Items.Add(new Item { Kind = Kind.Row, Cells = new[] { Say(text) }, OnClick = onClick, Selected = selected });

        public void AddRow(string[] cells, Action? onClick = null, bool selected = false) =>
            Items.Add(new Item { Kind = Kind.Row, Cells = cells ?? Array.Empty<string>(), OnClick = onClick, Selected = selected });

        public void AddEntry(List<MenuLine> lines, Action onClick, bool selected) =>
            Items.Add(new Item { Kind = Kind.Entry, Lines = lines, OnClick = onClick, Selected = selected });

        public void AddHeader(params UIText[] texts) =>
            Items.Add(new Item { Kind = Kind.Header, Cells = Array.ConvertAll(texts, Say) });

        public void AddHeader(Action<int> onColumn, int marked, params UIText[] texts) =>
            Items.Add(new Item { Kind = Kind.Header, Cells = Array.ConvertAll(texts, Say), OnColumn = onColumn, Marked = marked });

        public void Tooltip(UIText anchor, UIText text) =>
            Items.Add(new Item { Kind = Kind.Tooltip, Cells = new[] { Say(anchor), Say(text) } });

        public void AddField(UIText label, string value, float split) =>
            Items.Add(new Item { Kind = Kind.Field, Cells = new[] { Say(label), value ?? "" } });

        public void AddParagraph(UIText text) =>
            Items.Add(new Item { Kind = Kind.Paragraph, Cells = new[] { Say(text) } });

        public void Buttons(float[] weights) => ButtonWeights = weights is { Length: > 0 } ? weights : new[] { 1f };

        public void AddButton(UIText label, Action onClick, bool primary, int column, bool enabled = true, UIText? tip = null) =>
            ButtonItems.Add(new ButtonItem { Label = label, OnClick = onClick, Primary = primary, Column = column, Enabled = enabled, Tip = tip });

        // Pressed once it asks on the same spot (confirm or cancel); the second press runs it.
        public void AddConfirmButton(string id, UIText label, UIText confirm, UIText cancel, Action onClick, bool primary, int column) =>
            ButtonItems.Add(new ButtonItem
            {
                Label = label, OnClick = onClick, Primary = primary, Column = column,
                ConfirmId = id, Confirm = confirm, Cancel = cancel,
            });
    }
}
