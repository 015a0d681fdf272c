// Replacement for the plug-in maker's ForgeUI library: the HUD's ready-made parts (table, key guide, notice
// queue, timeline), written from the plug-in's calls. Tables and guides draw their text through HudCanvas, so it
// shows in UIKit.Describe; the timeline keeps its marks, spans and position and calls back when clicked.
using UnityEngine;

namespace ForgeUI
{
    public readonly record struct TableCell(string Text, Color Colour, bool Emphasised = false);

    public sealed class HudTable
    {
        sealed class Line
        {
            public TableCell[] Cells = Array.Empty<TableCell>();
            public string? Section;
            public Color Colour;
        }

        readonly List<Line> _lines = new();
        string[] _heads = Array.Empty<string>();
        Color _headColour;
        readonly Dictionary<int, HudAlign> _align = new();
        readonly Dictionary<int, (Color Text, Color Accent)> _headColours = new();
        HudAlign _first = HudAlign.Left, _rest = HudAlign.Right;
        float[] _widths = Array.Empty<float>();

        public float Px = 17f;
        public float Pad = 12f;
        public float RowHeight = 30f;
        public float HeadHeight { get; set; } = 36f;
        public int First { get; set; }
        public int Shown { get; private set; }
        public float Width { get; private set; }
        public float Height { get; private set; }
        public float FullHeight => 2f * Pad + HeadHeight + _lines.Count * RowHeight;
        public int Count => _lines.Count;

        public void Clear()
        {
            _lines.Clear();
            _heads = Array.Empty<string>();
            _align.Clear();
            _headColours.Clear();
            First = 0;
        }

        public void SetColumns(string[] heads, Color headColour, HudAlign first = HudAlign.Left, HudAlign rest = HudAlign.Right)
        {
            _heads = heads ?? Array.Empty<string>();
            _headColour = headColour;
            _first = first;
            _rest = rest;
        }

        public void SetAlign(int column, HudAlign align) => _align[column] = align;

        public void SetHead(int column, Color text, Color accent) => _headColours[column] = (text, accent);

        public void AddSection(string title, Color colour) => _lines.Add(new Line { Section = title ?? "", Colour = colour });

        public void AddRow(params TableCell[] cells) => _lines.Add(new Line { Cells = cells ?? Array.Empty<TableCell>() });

        HudAlign AlignOf(int column) => _align.TryGetValue(column, out var a) ? a : column == 0 ? _first : _rest;

        public void Layout(HudCanvas c, float maxWidth, float maxHeight, float minWidth)
        {
            int columns = _heads.Length;
            foreach (var line in _lines) columns = Math.Max(columns, line.Cells.Length);
            _widths = new float[columns];
            for (int i = 0; i < _heads.Length; i++) _widths[i] = c.TextWidth(_heads[i], Px, true);
            float sections = 0f;
            foreach (var line in _lines)
            {
                if (line.Section != null) sections = Math.Max(sections, c.TextWidth(line.Section, Px, true));
                for (int i = 0; i < line.Cells.Length; i++)
                    _widths[i] = Math.Max(_widths[i], c.TextWidth(line.Cells[i].Text ?? "", Px, line.Cells[i].Emphasised));
            }
            float content = 0f;
            for (int i = 0; i < columns; i++) content += _widths[i] += 18f;
            content = Math.Max(content, sections);
            Width = Math.Clamp(content + 2f * Pad, Math.Min(minWidth, maxWidth), Math.Max(maxWidth, 0f));
            if (columns > 0 && Width - 2f * Pad > content) _widths[0] += Width - 2f * Pad - content;
            int fit = Math.Max(1, (int)((maxHeight - 2f * Pad - HeadHeight) / RowHeight));
            First = Math.Clamp(First, 0, Math.Max(0, _lines.Count - fit));
            Shown = Math.Min(fit, _lines.Count - First);
            Height = 2f * Pad + HeadHeight + Shown * RowHeight;
        }

        public void Scroll(int rows) => First = Math.Clamp(First + rows, 0, Math.Max(0, _lines.Count - Shown));

        public void Draw(HudCanvas c, float left, float top)
        {
            float y = top - Pad;
            if (HeadHeight > 0f)
            {
                DrawCells(c, left, y - HeadHeight / 2f, Array.ConvertAll(_heads, h => new TableCell(h, _headColour, true)), true);
                y -= HeadHeight;
            }
            for (int r = First; r < First + Shown && r < _lines.Count; r++)
            {
                var line = _lines[r];
                float rowY = y - RowHeight / 2f;
                if (line.Section != null) c.Text(line.Section, left + Pad, rowY, Px, line.Colour, HudAlign.Left, true);
                else DrawCells(c, left, rowY, line.Cells, false);
                y -= RowHeight;
            }
            if (Shown < _lines.Count)
                ScrollThumb(c, left + Width - 6f, top - Pad - HeadHeight, Shown * RowHeight, First, Shown, _lines.Count, _headColour);
        }

        void DrawCells(HudCanvas c, float left, float y, TableCell[] cells, bool head)
        {
            float x = left + Pad;
            for (int i = 0; i < cells.Length && i < _widths.Length; i++)
            {
                float w = _widths[i];
                var colour = head && _headColours.TryGetValue(i, out var hc) ? hc.Text : cells[i].Colour;
                string text = c.FitText(cells[i].Text ?? "", Px, cells[i].Emphasised, w - 6f);
                if (text.Length > 0)
                {
                    var align = AlignOf(i);
                    float at = align == HudAlign.Left ? x : align == HudAlign.Center ? x + w / 2f : x + w - 18f;
                    c.Text(text, at, y, Px, colour, align, cells[i].Emphasised);
                }
                x += w;
            }
        }

        // A scroll bar's thumb beside a list showing shown of total rows from first.
        public static void ScrollThumb(HudCanvas c, float x, float top, float height, int first, int shown, int total, Color colour)
        {
            if (total <= 0 || shown >= total) return;
            float thumb = Math.Max(12f, height * shown / total);
            float offset = (height - thumb) * first / Math.Max(1, total - shown);
            c.Rect(x, top - offset - thumb / 2f, 4f, thumb, colour);
        }
    }

    public sealed record KeyGuideRow(string[] Keys, string Text);

    public sealed record KeyGuideGroup(string Title, KeyGuideRow[] Rows);

    // The key help: groups of keys and what they do, in as many columns as the height needs.
    public sealed class HudKeyGuide
    {
        const float Line = 26f, TitleLine = 34f, Gap = 36f, Px = 16f;
        KeyGuideGroup[] _groups = Array.Empty<KeyGuideGroup>();
        readonly List<List<KeyGuideGroup>> _columns = new();
        float _columnWidth, _keysWidth;

        public float Width { get; private set; }
        public float Height { get; private set; }

        public void Set(KeyGuideGroup[] groups) => _groups = groups ?? Array.Empty<KeyGuideGroup>();

        static string Keys(KeyGuideRow row) => string.Join(" / ", row.Keys ?? Array.Empty<string>());

        static float HeightOf(KeyGuideGroup g) => TitleLine + (g.Rows?.Length ?? 0) * Line;

        public void Layout(HudCanvas c, float maxWidth, float maxHeight)
        {
            _keysWidth = 0f;
            float text = 0f;
            foreach (var g in _groups)
            {
                text = Math.Max(text, c.TextWidth(g.Title ?? "", Px, true));
                foreach (var row in g.Rows ?? Array.Empty<KeyGuideRow>())
                {
                    _keysWidth = Math.Max(_keysWidth, c.TextWidth(Keys(row), Px, true));
                    text = Math.Max(text, c.TextWidth(row.Text ?? "", Px, false));
                }
            }
            _keysWidth += 16f;
            _columnWidth = _keysWidth + text;
            _columns.Clear();
            float used = 0f;
            foreach (var g in _groups)
            {
                if (_columns.Count == 0 || used > 0f && used + HeightOf(g) > maxHeight)
                {
                    _columns.Add(new List<KeyGuideGroup>());
                    used = 0f;
                }
                _columns[^1].Add(g);
                used += HeightOf(g);
            }
            Height = 0f;
            foreach (var column in _columns)
            {
                float h = 0f;
                foreach (var g in column) h += HeightOf(g);
                Height = Math.Max(Height, h);
            }
            Width = Math.Min(maxWidth, _columns.Count * _columnWidth + Math.Max(0, _columns.Count - 1) * Gap);
        }

        public void Draw(HudCanvas c, float x, float top, Color accent, Color text, Color keys, Color rule, Color dim)
        {
            foreach (var column in _columns)
            {
                float y = top;
                foreach (var g in column)
                {
                    c.Text(g.Title ?? "", x, y, Px, accent, HudAlign.Left, true);
                    y -= TitleLine;
                    foreach (var row in g.Rows ?? Array.Empty<KeyGuideRow>())
                    {
                        c.Text(Keys(row), x, y, Px, keys, HudAlign.Left, true);
                        c.Text(row.Text ?? "", x + _keysWidth, y, Px, text, HudAlign.Left, false);
                        y -= Line;
                    }
                }
                x += _columnWidth + Gap;
            }
        }
    }

    // Short notices that stay up for their seconds and fade over the last half second.
    public sealed class NoticeQueue
    {
        sealed record Notice(string Text, NoticeTone Tone, float Seconds, float Start, object? Tag);

        readonly int _most;
        readonly List<Notice> _notices = new();

        public NoticeQueue(int most) => _most = Math.Max(1, most);

        public int Count => _notices.Count;

        public void Push(string text, NoticeTone tone, float seconds, float now, object? tag = null)
        {
            if (_notices.Count >= _most) _notices.RemoveAt(0);
            _notices.Add(new Notice(text ?? "", tone, seconds, now, tag));
        }

        public void Tick(float now) => _notices.RemoveAll(n => now - n.Start >= n.Seconds);

        public void Clear() => _notices.Clear();

        public float Alpha(int index, float now)
        {
            var n = _notices[index];
            return Math.Clamp((n.Start + n.Seconds - now) / 0.5f, 0f, 1f);
        }

        public NoticeTone Tone(int index) => _notices[index].Tone;

        public string Text(int index) => _notices[index].Text;
    }

    public enum TimelineShape { Tick, Diamond, Downed, Hexagon, Plus, Triangle, Square, Downward }

    public readonly record struct TimelineMark(uint Ms, Color Colour, string Text, int Lane, TimelineShape Shape);

    public readonly record struct TimelineSpan(uint From, uint To, Color Colour);

    // The playback bar: position, speed, lanes of marks and spans, and the controls it calls back.
    public sealed class HudTimeline
    {
        public string Id { get; }
        public bool Visible { get; set; }
        public uint DurationMs { get; set; }
        public uint PositionMs { get; set; }
        public bool Playing { get; set; }
        public float Speed { get; set; } = 1f;
        public Color Colour { get; set; }
        public Color Backing { get; set; }
        public bool Bare { get; set; }
        public float Height { get; set; } = 72f;
        public List<TimelineMark> Marks { get; } = new();
        public List<TimelineSpan> Spans { get; } = new();
        public string[] Lanes { get; set; } = Array.Empty<string>();
        public string PreviousLabel { get; set; } = "Previous";
        public string NextLabel { get; set; } = "Next";

        public Action<uint>? Seek;
        public Action<uint>? SeekMark;
        public Action? PlayPause;
        public Action<int>? Step;
        public Action<float>? SpeedChosen;
        public Action<long>? Skip;
        public Action<int>? JumpMark;

        internal HudTimeline(string id) => Id = id;

        // What a click on one of the bar's own labels does; false when no control has that label.
        internal bool ClickLabel(string label)
        {
            string l = label.Trim();
            bool Is(string name) => string.Equals(l, name, StringComparison.OrdinalIgnoreCase);
            if (Is("play") || Is("pause")) { PlayPause?.Invoke(); return true; }
            if (Is(PreviousLabel)) { JumpMark?.Invoke(-1); return true; }
            if (Is(NextLabel)) { JumpMark?.Invoke(1); return true; }
            if (Is("-5s")) { Skip?.Invoke(-5000); return true; }
            if (Is("+5s")) { Skip?.Invoke(5000); return true; }
            if (Is("<|")) { Step?.Invoke(-1); return true; }
            if (Is("|>")) { Step?.Invoke(1); return true; }
            if (l.StartsWith("x", StringComparison.OrdinalIgnoreCase)
                && float.TryParse(l[1..], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float speed))
            {
                SpeedChosen?.Invoke(speed);
                return true;
            }
            foreach (var mark in Marks)
                if (string.Equals(UIKit.Strip(mark.Text).Trim(), l, StringComparison.OrdinalIgnoreCase))
                {
                    SeekMark?.Invoke(mark.Ms);
                    return true;
                }
            return false;
        }
    }
}
