// Replacement for the plug-in maker's ForgeUI library: HUD elements and immediate-mode canvases, written from
// the plug-in's calls. Nothing is rendered: each canvas keeps what was drawn on it since its last Begin, so the
// host example can print the last frame and click a drawn label (the pointer then clicks there next frame).
using UnityEngine;

namespace ForgeUI
{
    public enum HudRegion { FullScreen }

    public readonly struct HudSlot
    {
        public HudRegion Region { get; }
        public int Layer { get; }
        public float X { get; }
        public float Y { get; }
        public int Anchor { get; }
        public float Scale { get; }

        public HudSlot(HudRegion region, int layer, float x, float y, int anchor, float scale)
        {
            Region = region;
            Layer = layer;
            X = x;
            Y = y;
            Anchor = anchor;
            Scale = scale;
        }
    }

    public enum HudAlign
    {
        Start,
        Left = Start,
        Center,
        Right,
    }

    public sealed class HudElement
    {
        public string Id { get; }
        public HudSlot Slot { get; }
        public bool Visible { get; set; } = true;
        public bool Effects { get; set; } = true;
        internal readonly List<HudCanvas> Canvases = new();
        internal readonly List<HintRow> Hints = new();

        internal HudElement(string id, HudSlot slot)
        {
            Id = id;
            Slot = slot;
        }
    }

    // A box by its edges, y growing upward.
    public readonly struct HudBox
    {
        public float Left { get; }
        public float Bottom { get; }
        public float Right { get; }
        public float Top { get; }
        public float Width => Right - Left;
        public float Height => Top - Bottom;

        public HudBox(float left, float bottom, float right, float top)
        {
            Left = left;
            Bottom = bottom;
            Right = right;
            Top = top;
        }

        public bool Contains(float x, float y) => x >= Left && x <= Right && y >= Bottom && y <= Top;
    }

    public sealed class HudCanvas
    {
        internal enum Kind { Text, Button, Shape }

        internal sealed class Item
        {
            public Kind Kind;
            public string Text = "";
            public float X, Y, Width, Height, Px;
            public HudAlign Align;
            public bool Bold, On, Enabled = true;
            public Color Colour;

            // Where a pointer lands on it: the centre of the drawn text or button.
            public float CentreX => Kind != Kind.Text ? X : Align switch
            {
                HudAlign.Left => X + Width / 2f,
                HudAlign.Right => X - Width / 2f,
                _ => X,
            };
        }

        public static float ButtonPx = 34f;
        public static float BodyPx = 17f;

        public HudElement Hud { get; }
        public float Order { get; }
        public readonly float[] Placement;
        public bool Pointer { get; }
        internal readonly List<Item> Items = new();
        internal int Shapes;

        public HudCanvas(HudElement hud, float a, float b, float c, float d, float order, bool pointer)
        {
            Hud = hud;
            Placement = new[] { a, b, c, d };
            Order = order;
            Pointer = pointer;
            hud.Canvases.Add(this);
        }

        // Starts a frame's drawing: what was drawn before is dropped. False when nothing is to be drawn.
        public bool Begin()
        {
            UIKit.Sync();
            Clear();
            return Hud.Visible;
        }

        public void End() { }

        public void Clear()
        {
            Items.Clear();
            Shapes = 0;
        }

        void Shape() => Shapes++;

        public void Rect(float cx, float cy, float w, float h, Color colour) => Shape();
        public void Plate(float cx, float cy, float w, float h, float corner, Color colour) => Shape();
        public void Frame(float cx, float cy, float w, float h, float corner, Color colour) => Shape();
        public void Line(float x1, float y1, float x2, float y2, float width, Color colour) => Shape();
        public void Sprite(Sprite sprite, float cx, float cy, float w, float h, Color tint) => Shape();
        public void Pointed(float cx, float cy, float w, float h, float corner, Color colour, bool hover, bool pressed,
            bool selected = false, bool arrow = true) => Shape();

        // Draws a line of text; returns its width.
        public float Text(string text, float x, float y, float px, Color colour, HudAlign align, bool bold = false)
        {
            text ??= "";
            float width = TextWidth(text, px, bold);
            Items.Add(new Item { Kind = Kind.Text, Text = text, X = x, Y = y, Width = width, Height = px, Px = px, Colour = colour, Align = align, Bold = bold });
            return width;
        }

        // Every character takes the same share of the size, bold a little more.
        public float TextWidth(string text, float px, bool bold) => UIKit.Strip(text).Length * px * (bold ? 0.58f : 0.52f);

        // The text cut with an ellipsis to fit the width; empty when not even that fits.
        public string FitText(string text, float px, bool bold, float width)
        {
            text ??= "";
            if (TextWidth(text, px, bold) <= width) return text;
            string plain = UIKit.Strip(text);
            for (int length = plain.Length - 1; length > 0; length--)
            {
                string cut = plain[..length].TrimEnd() + "…";
                if (TextWidth(cut, px, bold) <= width) return cut;
            }
            return TextWidth("…", px, bold) <= width ? "…" : "";
        }

        // Breaks the text into lines that fit the width, at spaces where it can; the list is filled afresh.
        public void Wrap(string text, float px, bool bold, float width, List<string> lines)
        {
            lines.Clear();
            if (string.IsNullOrEmpty(text)) return;
            foreach (var paragraph in text.Split('\n'))
            {
                string line = "";
                foreach (var word in paragraph.Split(' '))
                {
                    string next = line.Length == 0 ? word : line + " " + word;
                    if (TextWidth(next, px, bold) <= width || line.Length == 0 && word.Length == 0)
                    {
                        line = next;
                        continue;
                    }
                    if (line.Length > 0) lines.Add(line);
                    line = word;
                    // A word wider than the line is broken where it has to be.
                    while (line.Length > 1 && TextWidth(line, px, bold) > width)
                    {
                        int fits = Math.Max(1, (int)(width / (px * (bold ? 0.58f : 0.52f))));
                        if (fits >= line.Length) break;
                        lines.Add(line[..fits]);
                        line = line[fits..];
                    }
                }
                lines.Add(line);
            }
        }

        public float ButtonWidth(string text) => TextWidth(text ?? "", BodyPx, true) + 28f;

        // A button laid out from its right edge, which moves left past it. True when clicked.
        public bool Button(ref float right, float y, string text, bool on, Color lit, bool enabled = true)
        {
            text ??= "";
            float width = ButtonWidth(text);
            float cx = right - width / 2f;
            right -= width;
            Items.Add(new Item { Kind = Kind.Button, Text = text, X = cx, Y = y, Width = width, Height = ButtonPx, Px = BodyPx, Colour = lit, Align = HudAlign.Center, On = on, Enabled = enabled, Bold = true });
            return enabled && HudPointer.Click(Hud, cx, y, width, ButtonPx);
        }
    }

    public struct PopupScope : IDisposable
    {
        readonly bool _open;

        internal PopupScope(bool open) => _open = open;

        public void Dispose()
        {
            if (_open && HudPointer.PopupDepth > 0) HudPointer.PopupDepth--;
        }
    }

    public sealed class PointerToggle
    {
        public string Owner { get; }
        bool _enabled, _using;

        internal PointerToggle(string owner) => Owner = owner;

        // While enabled, Ctrl frees the pointer or takes it back.
        public bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                if (!value) _using = false;
            }
        }

        // Whether the pointer is out.
        public bool Using => _enabled && _using;

        public void Set(bool use) => _using = _enabled && use;

        internal void Flip() => Set(!_using);
    }

    public static class HudPointer
    {
        public enum ButtonSoundKind { Hover, Confirm }

        // Played when a button is hovered or confirmed.
        public static Action<ButtonSoundKind>? ButtonSound;

        internal static readonly List<PointerToggle> Toggles = new();
        internal static bool Placed;
        internal static float X, Y;
        internal static int PopupDepth;
        internal static List<HudBox> PopupsThis = new(), PopupsLast = new();
        internal static HashSet<(int, int)> HoverThis = new(), HoverLast = new();

        public static PointerToggle Toggle(string owner)
        {
            var toggle = Toggles.Find(t => t.Owner == owner);
            if (toggle == null) Toggles.Add(toggle = new PointerToggle(owner));
            return toggle;
        }

        public static bool Position(HudElement hud, out float x, out float y)
        {
            UIKit.Sync();
            x = X;
            y = Y;
            return Placed && hud != null && hud.Visible;
        }

        public static bool ScreenBounds(HudElement hud, out float left, out float bottom, out float right, out float top)
        {
            left = 0f;
            bottom = 0f;
            right = Screen.width;
            top = Screen.height;
            return hud != null && hud.Visible;
        }

        // Marks a popup's area: for the next frame, what lies under it outside a popup scope is not hit.
        public static PopupScope Popup(HudElement hud, float cx, float cy, float w, float h)
        {
            UIKit.Sync();
            PopupsThis.Add(new HudBox(cx - w / 2f, cy - h / 2f, cx + w / 2f, cy + h / 2f));
            PopupDepth++;
            return new PopupScope(true);
        }

        static bool Inside(HudElement hud, float cx, float cy, float w, float h)
        {
            UIKit.Sync();
            if (!Placed || hud == null || !hud.Visible) return false;
            if (Math.Abs(X - cx) > w / 2f || Math.Abs(Y - cy) > h / 2f) return false;
            if (PopupDepth == 0)
                foreach (var popup in PopupsLast)
                    if (popup.Contains(X, Y)) return false;
            return true;
        }

        public static bool Over(HudElement hud, float cx, float cy, float w, float h) => Inside(hud, cx, cy, w, h);

        // Over it; the first frame it is hovered plays the hover sound.
        public static bool Hover(HudElement hud, float cx, float cy, float w, float h)
        {
            if (!Inside(hud, cx, cy, w, h)) return false;
            var spot = ((int)cx, (int)cy);
            if (HoverThis.Add(spot) && !HoverLast.Contains(spot)) ButtonSound?.Invoke(ButtonSoundKind.Hover);
            return true;
        }

        // The button is held down over it.
        public static bool PressedOn(HudElement hud, float cx, float cy, float w, float h) =>
            (UIKit.ClickNow || Input.GetKey(KeyCode.Mouse0)) && Inside(hud, cx, cy, w, h);

        // A click landed on it this frame.
        public static bool Click(HudElement hud, float cx, float cy, float w, float h, bool confirm = true)
        {
            if (!UIKit.ClickNow || !Inside(hud, cx, cy, w, h)) return false;
            ButtonSound?.Invoke(ButtonSoundKind.Confirm);
            return true;
        }

        // The mouse button went down this frame.
        public static bool Pressed
        {
            get
            {
                UIKit.Sync();
                return UIKit.ClickNow || Input.GetKeyDown(KeyCode.Mouse0);
            }
        }
    }

    public readonly struct HintPart
    {
        public string Text { get; }
        public bool IsKey { get; }
        public bool Spaced { get; }

        HintPart(string text, bool isKey, bool spaced)
        {
            Text = text ?? "";
            IsKey = isKey;
            Spaced = spaced;
        }

        public static HintPart Key(string key, bool spaced) => new(key, true, spaced);
        public static HintPart Word(string word) => new(word, false, false);
    }

    // A row of key hints along the HUD's edge.
    public sealed class HintRow
    {
        public HudElement Hud { get; }
        internal HintPart[] Parts = Array.Empty<HintPart>();
        internal bool Shown;
        internal float Right, Y;

        public HintRow(HudElement hud)
        {
            Hud = hud;
            hud.Hints.Add(this);
        }

        public void Set(HintPart[] parts) => Parts = parts ?? Array.Empty<HintPart>();

        // Shows the row ending at right; returns its width.
        public float Place(float right, float y)
        {
            Right = right;
            Y = y;
            Shown = true;
            float width = 0f;
            foreach (var part in Parts)
                width += UIKit.Strip(part.Text).Length * 16f * 0.52f + (part.IsKey ? 20f : 8f) + (part.Spaced ? 12f : 0f);
            return width;
        }

        public void Hide() => Shown = false;

        internal string Line() => string.Join(" ", Array.ConvertAll(Parts, p => p.IsKey ? "[" + p.Text + "]" : p.Text));
    }

    public enum GameHudPart { All }

    public sealed class GameHudHide
    {
        public string Id { get; }
        public GameHudPart Part { get; }
        public bool Active { get; set; }

        internal GameHudHide(string id, GameHudPart part)
        {
            Id = id;
            Part = part;
        }
    }

    public sealed class CrosshairAttachment
    {
        public string Id { get; }
        public bool Dot { get; set; }
        public bool Ring { get; set; }
        public float Radius { get; set; }
        public float TickLength { get; set; }
        public bool HideWhileAiming { get; set; }
        public bool Visible { get; set; }

        internal CrosshairAttachment(string id) => Id = id;
    }
}
