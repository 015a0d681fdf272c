/*
 * Holds the replay screen's shared static state and builds and draws its rating page. BuildRating
 * first clears the old results through ClearRating. It then rates each slot that ever held a
 * player through RatingStore, fills each slot's per-dimension scores, small radar and grade, and
 * rebuilds the comparison table through BuildCompare. At draw time RatingLayout sizes the page.
 * RatingBody resolves the selected slot and restyles the large radar only when that choice
 * changes, then draws four cards, the large radar, the comparison table and a hover tip for its
 * rows. Shown<T> keeps a formatted string until its value or the UI text version changes.
 */
using System;
using System.Collections.Generic;
using ForgeCore;
using ForgeUI;
using UnityEngine;

namespace ForgeReplay;

internal static partial class ReplayScreen
{
    internal static readonly Color White = new(1f, 1f, 1f, 1f);
    internal static readonly Color Black = new(0f, 0f, 0f, 1f);
    internal static bool NumbersOn = true;

    private static UIKitMod _ui = null!;
    private static readonly string[] MenuKeys = { "screen.outline", "screen.bright", "screen.fog", "screen.hideui" };
    private static readonly HudKeyGuide KeyGuide = new();
    private static float _closeFrom = -1f;
    private static bool _auto = true;
    private static bool _outlines = true;
    private static List<Highlight> _highlights = new();
    private static readonly List<string> HighlightTexts = new();
    private static List<IdleSpan> _idle = new();
    private static readonly bool[] NoAimTold = new bool[4];
    private static string _title = "";
    private static string _subtitle = "";
    private static readonly string[] Names = new string[4];
    private static readonly string[] Loadouts = new string[4];
    private static readonly bool[] InRecording = new bool[4];
    /// <summary>
    /// Gates every rating loop: a slot that never held a player gets no rating, no comparison
    /// column and an empty card.
    /// </summary>
    private static readonly bool[] EverHeld = new bool[4];
    private static int _presenceSeen = -1;
    private static List<KillLine> _kills = new();
    private static readonly List<(string killer, string weapon, string victim)> KillTexts = new();
    private static StatCell[,] _stats = new StatCell[0, 0];
    private static readonly string[] TopWeapon = { "", "", "", "" };
    private static readonly string[] TopEnemy = { "", "", "", "" };
    private static readonly List<string> HowTexts = new();
    private static readonly string[] RowTitles = new string[ReplayFeed.Rows.Length];
    private static string _topWeaponTitle = "";
    private static string _topEnemyTitle = "";
    private static float _fullHealth = -1f;
    private static readonly Dictionary<ulong, Hearing?> Hearings = new();
    private static readonly byte[][] CardStatus = new byte[4][];
    private static readonly int[] CardHealth = { -1, -1, -1, -1 };
    private static readonly int[] CardMove = new int[4];

    private static readonly CardBlock NoBlock = new("", "", -1f);

    private static readonly Player.InventorySlot[] BlockSlots =
    {
        Player.InventorySlot.GearStandard, Player.InventorySlot.GearSpecial, Player.InventorySlot.GearClass,
        Player.InventorySlot.GearMelee, Player.InventorySlot.Consumable, Player.InventorySlot.ResourcePack
    };

    /// <summary>
    /// One block per player slot and per entry of BlockSlots, which lists six inventory slots.
    /// </summary>
    private static readonly CardBlock[,] Blocks = new CardBlock[4, 6];
    private static readonly string[] CarryNames = { "", "", "", "" };
    private static readonly Analysis[] CardReport = new Analysis[4];
    private static readonly PlayerKit[] CardKit = new PlayerKit[4];
    private static readonly Player.InventorySlot[] CardHeld = new Player.InventorySlot[4];
    private static readonly bool[] CardDown = new bool[4];
    private static readonly float[] CardInfection = new float[4];
    private static long _lastLanding = -1;
    private static readonly List<PresenceLine> NoPresence = new();
    private static readonly bool[] Known = new bool[4];
    private static readonly string[] HintNames = { "", "", "" };
    private static readonly Shown<(ulong, string)> FoeTitle = new();
    private static readonly Shown<(int, int, bool)> FoeHealth = new();
    private static readonly Shown<int> HealthLine = new();
    private static readonly Shown<(string, string)> WatchKeys = new();
    private static readonly List<(string text, Color colour, bool bright)> InfoParts = new();
    private static readonly string[] Percents = new string[101];
    private static readonly (float x, float y, float width)[] TagsPlaced = new (float, float, float)[4];
    private static readonly List<Pop> Pops = new();
    private static readonly (string title, string text)[] ObjectiveTexts = new (string, string)[3];
    private static readonly (ulong stage, ulong step)[] ObjectiveSeen = new (ulong, ulong)[3];
    private static int _timerSeconds = -1;
    private static string _timerTitle = "";
    private static string _timerText = "";
    private static string _reactorText = "";
    private static readonly List<(string send, string display)> TerminalShown = new();
    private static readonly List<TerminalText> TerminalSource = new();
    private static readonly List<string> TerminalBroken = new();
    private static int _terminalTitleSlot = -1;
    private static string _terminalTitleName = "";
    private static string _terminalTitle = "";
    private static string _typedRaw = "";
    private static string _typedLine = "> ";
    private static readonly string[] Numbers = { "1", "2", "3", "4" };
    private static readonly Dictionary<(string, float, bool, float), List<string>> WrapCache = new();
    private static readonly bool[] CardFilled = new bool[4];
    private static readonly Color Lit = UIKitColors.Accent;
    private static readonly Color?[] NameColours = new Color?[4];
    private static readonly List<ListRow> EventRows = new();
    private static readonly List<ListRow> HighlightRows = new();
    private static readonly List<ListRow> ChatRows = new();
    private static readonly float[] ListWidths = new float[3];
    private static readonly Shown<uint> DurationClock = new();
    private static readonly Shown<string>[] ChatLabels = { new(), new(), new(), new(), new() };
    private static readonly Dictionary<ulong, string> ScanTexts = new();
    private static readonly NoticeQueue Notices = new(3);
    private static readonly HudTable TeamTable = new();
    private static readonly HudTable WeaponTable = new();
    private static readonly HudTable EnemyTable = new();
    private static readonly HudTable ResourceTable = new();
    private static readonly HudTable LevelTable = new();
    private static readonly Dictionary<string, PageRow> TeamExtra = new();

    /// <summary>An extra row of the team page: its title and a cell per slot.</summary>
    internal sealed class PageRow
    {
        internal string Label = "";
        internal StatCell[] Cells = Array.Empty<StatCell>();
    }

    /// <summary>How the rating page is laid out.</summary>
    private readonly record struct RatingBox(float Width, float Height, bool Wide, float Radius, float CardWidth);

    /// <summary>The pointer as an overlay reads it.</summary>
    private struct OverlayInput
    {
        internal bool pointer;
        internal float px, py;
    }
    /// <summary>
    /// The dash cell used wherever a comparison score is missing or a player has no grade.
    /// </summary>
    private static readonly StatCell None = new("—", StatQuality.Empty);
    private static readonly string[] PageKeys =
    {
        "stats.page.team", "stats.page.rating", "stats.page.weapons", "stats.page.enemies", "stats.page.resources",
        "stats.page.level"
    };
    /// <summary>
    /// Null for slots never held or that RatingStore could not rate; ClearRating resets all four.
    /// </summary>
    private static readonly MemberRating[] Ratings = new MemberRating[4];
    /// <summary>
    /// One score per rating dimension for each held slot, NaN where the rating is null; empty
    /// arrays until BuildRating runs.
    /// </summary>
    private static readonly float[][] RatingScores =
        { Array.Empty<float>(), Array.Empty<float>(), Array.Empty<float>(), Array.Empty<float>() };
    /// <summary>
    /// An empty string means no grade; RatingCard and BuildCompare both test Length to choose what
    /// to show.
    /// </summary>
    private static readonly string[] CardGrades = { "", "", "", "" };
    private static readonly Color[] CardGradeColours = new Color[4];
    private static readonly RadarChart[] CardRadars = { new(), new(), new(), new() };
    private static readonly RadarChart BigRadar = new();
    private static readonly HudTable CompareTable = new();
    private static string[] _dimensionLabels = Array.Empty<string>();
    private static string[] _ratingTips = Array.Empty<string>();
    private static string _ratingLegend = "";
    private static string _compareFor = "";
    /// <summary>
    /// The slot the user clicked on a rating card, or -1 when there is no click choice.
    /// </summary>
    private static int _ratingPick = -1;
    /// <summary>
    /// The slot the large radar is styled for; -2 never equals a result of RatingSelected (-1 to
    /// 3), so setting it forces a restyle on the next draw.
    /// </summary>
    private static int _ratingDrawn = -2;
    private static float _ratingBody = 640f;

    /// <summary>
    /// Edges count as inside, and y grows upward (Bottom &lt;= py &lt;= Top); with no pointer the
    /// result is always false.
    /// </summary>
    private static bool Inside(HudBox box, ref OverlayInput input) =>
        input.pointer && input.px >= box.Left && input.px <= box.Right && input.py >= box.Bottom && input.py <= box.Top;

    internal static string KeyName(KeyAction action) =>
        ReplayKeys.Name(action);

    /// <summary>
    /// Joins the three counts of row s with slashes; a row holding 3, 0 and 12 gives "3/0/12".
    /// </summary>
    internal static string Triple(int[,] v, int s) =>
        v[s, 0].ToString() + "/" + v[s, 1].ToString() + "/" + v[s, 2].ToString();

    internal static bool TripleEmpty(int[,] v, int s) =>
        v[s, 0] + v[s, 1] + v[s, 2] == 0;

    /// <summary>Who held a slot at a time; uint.MaxValue asks for the last holder.</summary>
    private static string Name(int slot, uint timeMs) =>
        PlayerName.Plain(HolderAt(Replayer.Report, slot, timeMs).Name);

    /// <summary>A resource row: its title, then one whole value for each slot ever held.</summary>
    private static void Source(string key, Func<int, float> value)
    {
        // The title cell comes first, and slots never held add no cell, so each row has one cell
        // plus one per held slot.
        var cells = new List<TableCell> { new(_ui.Text(key), Dim) };
        for (var slot = 0; slot < 4; slot++)
            if (EverHeld[slot]) cells.Add(StatTableCell(Exact(Whole(value(slot)))));
        ResourceTable.AddRow(cells.ToArray());
    }

    /// <summary>A zone by the name the game shows it under.</summary>
    private static string ZoneName((int Dimension, int Layer, int Zone) key) => "ZONE " + key.Zone;

    /// <summary>What a zone was entered from when it was entered from no zone.</summary>
    private static string WholeMap => _ui.Text("lv.wholemap");

    /// <summary>
    /// Adds a titled section of wrapped lines to the level table; the section heading is added only
    /// once the first line arrives, so an empty sequence adds nothing.
    /// </summary>
    internal static void Popup(string key, IEnumerable<(string text, Color colour)> lines)
    {
        var started = false;
        foreach (var (text, colour) in lines)
        {
            if (!started)
            {
                LevelTable.AddSection(_ui.Text(key), Group);
                started = true;
            }
            var wrapped = new List<string>();
            // Wrapping needs the canvas to measure text at the table's size and a 900 width;
            // without one each text goes in as a single unwrapped row.
            if (_canvas is not null) _canvas.Wrap(text, LevelTable.Px, false, 900f, wrapped);
            else wrapped.Add(text);
            foreach (var line in wrapped) LevelTable.AddRow(new[] { new TableCell(line, colour, false) });
        }
    }

    /// <summary>
    /// Rebuilds all rating data from an analysis; run it before RatingLayout and RatingBody read
    /// the labels, scores and table.
    /// </summary>
    private static void BuildRating(Analysis analysis)
    {
        ClearRating();
        var table = RatingStore.Table;
        _dimensionLabels = new string[RatingMetrics.Dimensions.Length];
        // One tip more than there are dimensions, for the total row that BuildCompare adds last;
        // RatingRowTip picks tips by row index.
        _ratingTips = new string[RatingMetrics.Dimensions.Length + 1];
        for (var d = 0; d < _dimensionLabels.Length; d++)
        {
            _dimensionLabels[d] = _ui.Text("rating.dim." + RatingMetrics.Dimensions[d]);
            _ratingTips[d] = _ui.Text("rating.dim." + RatingMetrics.Dimensions[d] + ".tip");
        }
        _ratingTips[^1] = _ui.Text("rating.total.tip");
        for (var slot = 0; slot < 4; slot++)
        {
            if (!EverHeld[slot]) continue;
            var rating = Ratings[slot] = RatingStore.Rate(analysis, slot);
            var values = RatingScores[slot] = new float[RatingMetrics.Dimensions.Length];
            // A missing rating gives NaN in every dimension, which is what the radar receives for
            // that slot.
            for (var d = 0; d < values.Length; d++) values[d] = (float)(rating?.Dimensions[d].Score ?? float.NaN);
            CardRadars[slot].Set(0, values, SlotColour(slot), true, 1.8f);
            // A grade needs a rating, a grade table and a grade index of zero or more; otherwise
            // CardGrades keeps the empty string set by ClearRating.
            if (rating != null && table != null && rating.Grade >= 0)
            {
                CardGrades[slot] = table.Grades[rating.Grade].Name;
                // The colour comes from the overall score, which this line takes as present
                // whenever a grade is.
                CardGradeColours[slot] = ForgeUI.UIKitColors.Level((float)rating.Score!.Value);
            }
        }
        _ratingLegend = _ui.Text("rating.legend");
        // Forces the large radar to be restyled on the next RatingBody, since its layers were
        // cleared.
        _ratingDrawn = -2;
        BuildCompare();
    }

    /// <summary>
    /// Resets per-slot results and selection; CardGradeColours is left as it is, but it is read
    /// only beside a non-empty grade.
    /// </summary>
    private static void ClearRating()
    {
        for (var slot = 0; slot < 4; slot++)
        {
            Ratings[slot] = null;
            CardGrades[slot] = "";
            CardRadars[slot].Clear();
            RatingScores[slot] = Array.Empty<float>();
        }
        BigRadar.Clear();
        _ratingPick = -1;
        _ratingDrawn = -2;
        _compareFor = "";
    }

    /// <summary>
    /// Picks the slot to highlight: a clicked held slot first, then the followed slot if held, then
    /// the first held slot, else -1.
    /// </summary>
    private static int RatingSelected()
    {
        if (_ratingPick is >= 0 and < 4 && EverHeld[_ratingPick]) return _ratingPick;
        var follow = Replayer.Follow;
        if (follow is >= 0 and < 4 && EverHeld[follow]) return follow;
        for (var slot = 0; slot < 4; slot++) if (EverHeld[slot]) return slot;
        return -1;
    }

    /// <summary>
    /// Sets one large-radar layer per held slot, indexed by slot: the selected one in full colour
    /// with the selected line width, the rest faded with the other width.
    /// </summary>
    private static void ApplyRatingSelection(int selected)
    {
        _ratingDrawn = selected;
        for (var slot = 0; slot < 4; slot++)
        {
            if (!EverHeld[slot]) continue;
            var pick = slot == selected;
            BigRadar.Set(slot, RatingScores[slot], pick ? SlotColour(slot) : Fade(SlotColour(slot), PopRise),
                pick, pick ? SelectedLine : OtherLine);
        }
    }

    private static void BuildCompare()
    {
        var slots = new List<int>();
        for (var slot = 0; slot < 4; slot++) if (EverHeld[slot]) slots.Add(slot);
        var key = string.Join("\u0001", slots.ConvertAll(s => Names[s]));
        if (key == _compareFor) return;
        _compareFor = key;
        var names = new string[slots.Count + 1];
        names[0] = "";
        for (var c = 0; c < slots.Count; c++) names[c + 1] = Names[slots[c]];
        CompareTable.Clear();
        CompareTable.SetColumns(names, Head, HudAlign.Left, HudAlign.Center);
        for (var c = 0; c < slots.Count; c++)
            CompareTable.SetHead(c + 1, NameColour(slots[c], UIKitColors.MenuOver), SlotColour(slots[c]));
        // Runs one step past the last dimension; that extra pass is the total row, matching the
        // extra entry in _ratingTips.
        for (var d = 0; d <= RatingMetrics.Dimensions.Length; d++)
        {
            var total = d == RatingMetrics.Dimensions.Length;
            var scores = new double?[slots.Count];
            for (var c = 0; c < slots.Count; c++)
                scores[c] = total ? Ratings[slots[c]]?.Score : Ratings[slots[c]]?.Dimensions[d].Score;
            var cells = new TableCell[slots.Count + 1];
            cells[0] = new TableCell(total ? _ui.Text("rating.total") : _dimensionLabels[d],
                total ? UIKitColors.GameText : Dim, total);
            for (var c = 0; c < slots.Count; c++)
            {
                var r = Ratings[slots[c]];
                // The exact flag passed to Cell is true when no dimension is estimated for the
                // total row, or when this dimension is not. The total shows the grade name, or a
                // dash when there is none; a dimension shows its score times 100 as a whole
                // number. A null score means the rating was missing, so the cell is None.
                var cell = scores[c] is { } s
                    ? total
                        ? Cell(!Array.Exists(r.Dimensions, x => x.Estimated), CardGrades[slots[c]].Length > 0 ? CardGrades[slots[c]] : "—")
                        : Cell(!r.Dimensions[d].Estimated, Whole((float)(s * 100)))
                    : None;
                // A player rated but with a negative grade shows a dash in the total row even
                // though a score exists.
                if (total && r != null && r.Grade < 0) cell = None;
                // Only the text of the chosen cell is kept; every score is drawn in the bright
                // colour.
                cells[c + 1] = new TableCell(cell.Text, UIKitColors.Bright, false);
            }
            CompareTable.AddRow(cells);
        }
    }

    /// <summary>
    /// First tries a wide layout with the radar beside the table. The radius is bounded by half the
    /// width left after the table and gap, less 150 for labels on each side, and by the height left
    /// after the 200 card band and a 68 margin. If that radius falls below RatingWideMin, the table
    /// goes under the radar and the radius is recomputed from the full width and the reduced
    /// height, never below RatingRadiusMin.
    /// </summary>
    private static RatingBox RatingLayout(HudCanvas c, float maxWidth, float maxHeight, float minWidth)
    {
        var innerCap = maxWidth - StatsLegend;
        CompareTable.Layout(c, innerCap, 600f, 0f);
        var compareWidth = CompareTable.Width;
        var compareHeight = CompareTable.Height;
        var cardsBand = 200f;
        var radius = Math.Min(RatingRadiusMax, (innerCap - compareWidth - RatingGap) / 2f - 150f);
        radius = Math.Min(radius, (maxHeight - cardsBand - 68f) / 2f);
        var wide = radius >= RatingWideMin;
        if (!wide)
        {
            radius = Math.Min(RatingRadiusMax, innerCap / 2f - 150f);
            radius = Math.Min(radius,
                (maxHeight - cardsBand - compareHeight - RatingGap - 68f) / 2f);
            radius = Math.Max(radius, RatingRadiusMin);
        }
        // A radius of 100 gives a chart 500 wide and 268 tall, the extra height being the 34
        // margin above and below.
        var chart = 2f * (radius + 150f);
        var tall = 2f * (radius + 34f);
        var height = cardsBand + (wide ? Math.Max(tall, compareHeight) : tall + RatingGap + compareHeight);
        // The page is at least minWidth and 758 wide, and never wider than maxWidth.
        var width = Math.Max(minWidth,
            StatsLegend + (wide ? chart + RatingGap + compareWidth : Math.Max(chart, compareWidth)));
        width = Math.Max(width, 758f);
        width = Math.Min(width, maxWidth);
        // Height is capped at maxHeight. Each card gets a quarter of the width left after the
        // legend and three gaps between the four cards.
        return new RatingBox(width, Math.Min(height, maxHeight), wide, radius,
            (width - StatsLegend - 3f * RatingGap) / 4f);
    }

    /// <summary>
    /// Draws a laid-out rating page, restyling the large radar only when the selected slot differs
    /// from _ratingDrawn.
    /// </summary>
    private static void RatingBody(HudElement hud, HudCanvas c, float left, float top, RatingBox box)
    {
        var selected = RatingSelected();
        if (selected != _ratingDrawn) ApplyRatingSelection(selected);
        var x = left + RatingPad;
        var cardTop = top - RatingPad;
        for (var slot = 0; slot < 4; slot++)
            RatingCard(hud, c, slot, x + slot * (box.CardWidth + RatingGap), cardTop, box.CardWidth, slot == selected);
        // The chart starts one card height (150) and a gap below the top of the cards.
        var chartTop = cardTop - 150f - RatingGap;
        var chartSize = 2f * (box.Radius + 150f);
        var catchSlop = Fade(UIKitColors.GameText, 0.4f);
        BigRadar.Draw(c, x + chartSize / 2f, chartTop - 34f - box.Radius, box.Radius, catchSlop, _dimensionLabels,
            17f, Fade(UIKitColors.GameText, 0.9f), 4);
        // Beside the chart when wide, under it otherwise; subtracting the table's pad lines its
        // text up with the chart's left edge.
        var compareLeft = box.Wide ? x + chartSize + RatingGap - CompareTable.Pad : x - CompareTable.Pad;
        var compareTop = box.Wide ? chartTop : chartTop - 2f * (box.Radius + 34f) - RatingGap;
        CompareTable.Draw(c, compareLeft, compareTop);
        RatingRowTip(hud, c, compareLeft, compareTop);
    }

    /// <summary>
    /// Hit-tests each visible row of the comparison table by its centre and shows that row's tip
    /// from _ratingTips; only the first hovered row is handled, and an empty tip draws nothing.
    /// </summary>
    private static void RatingRowTip(HudElement hud, HudCanvas c, float left, float top)
    {
        var bar = CompareTable;
        var cellWidth = bar.Width - 2f * bar.Pad;
        var centerX = left + bar.Width / 2f;
        for (var r = bar.First; r < bar.First + bar.Shown && r < _ratingTips.Length; r++)
        {
            // Rows stack downward under the header, so row r sits (r - First) row heights below
            // the first shown row.
            var centerY = top - bar.HeadHeight - bar.RowHeight / 2f - (r - bar.First) * bar.RowHeight;
            if (!HudPointer.Hover(hud, centerX, centerY, cellWidth, bar.RowHeight)) continue;
            var tip = _ratingTips[r];
            if (tip.Length == 0) return;
            var width = c.TextWidth(tip, TipPx, false) + 24f;
            var right = left + bar.Width - bar.Pad;
            // Places the tip just below the hovered row, right-aligned to the table's inner right
            // edge.
            var topY = centerY - bar.RowHeight / 2f - BlockPx - 4f;
            c.Plate(right - width / 2f, topY, width, TipHeight, Cut, new Color(0.03f, 0.04f, 0.047f, 0.94f));
            c.Text(tip, right - width + 12f, topY, TipPx, UIKitColors.Bright, HudAlign.Left, false);
            return;
        }
    }

    /// <summary>
    /// Draws one 150-high card; an unheld slot shows only the empty label and takes no clicks.
    /// </summary>
    private static void RatingCard(HudElement hud, HudCanvas c, int slot, float left, float top, float width, bool selected)
    {
        var cx = left + width / 2f;
        var cy = top - 150f / 2f;
        var held = EverHeld[slot];
        var colour = SlotColour(slot);
        var hover = held && HudPointer.Hover(hud, cx, cy, width, 150f);
        c.Plate(cx, cy, width, 150f, Cut, Plate(1f));
        c.Pointed(cx, cy, width, 150f, Cut,
            UIKitColors.MenuOver, hover,
            hover && HudPointer.PressedOn(hud, cx, cy, width, 150f), selected, false);
        c.Rect(left + 4f, cy, Cut / 2f, 138f, held ? colour : Fade(colour, TapSeconds));
        if (!held)
        {
            c.Text(_ui.Text("player.empty"), left + 22f, cy, RatingPad,
                Fade(UIKitColors.GameText, 0.55f), HudAlign.Left, true);
            return;
        }
        // A click stores the slot in _ratingPick; RatingSelected picks it up on the next
        // RatingBody.
        if (HudPointer.Click(hud, cx, cy, width, 150f, true)) _ratingPick = slot;
        var rating = Ratings[slot];

        c.Text(c.FitText(Names[slot], RatingPad, true, width - MenuRow), left + 20f, top - 22f,
            RatingPad, colour, HudAlign.Left, true);
        var titleRoom = width - 96f - PanelTitle;
        // Shows the grade if there is one, else a warning when too few dimensions could be rated,
        // else a dash.
        if (CardGrades[slot].Length > 0)
            c.Text(CardGrades[slot], left + 20f, cy - RatingPad, 46f, CardGradeColours[slot], HudAlign.Left, true);
        else if (rating is { State: RatingState.TooFewDimensions })
            c.Text(c.FitText(_ui.Text("rating.fewdims"), RatingPad, true, titleRoom), left + 20f, cy - RatingPad,
                RatingPad, UIKitColors.Warn, HudAlign.Left, true);
        else
            c.Text("—", left + 20f, cy - RatingPad, 30f, Fade(UIKitColors.GameText, 0.55f), HudAlign.Left, true);

        CardRadars[slot].Draw(c, left + width - 48f - 22f, cy - RatingPad, 48f,
            Fade(UIKitColors.GameText, TapSeconds), null, 16f, null, 2);
    }

    private readonly record struct CardBlock(string Name, string Count, float Share = -1f);

    /// <summary>
    /// Remembers the last value and its built text, so make runs again only after the value changes
    /// or UITexts.Version moves on.
    /// </summary>
    private sealed class Shown<T> where T : IEquatable<T>
    {
        private T _value;

        internal string Of(T value, Func<T, string> make)
        {
            // A change of text version rebuilds the string even for an equal value, so texts that
            // depend on UI strings follow a change in those strings.
            if (_version != UITexts.Version || !_value.Equals(value))
            {
                _value = value;
                _version = UITexts.Version;
                _text = make(value);
            }
            return _text;
        }

        private int _version = -1;
        private string _text = "";
    }

    private readonly record struct Pop(Vector3 At, string Text, Color Colour, float Born);
}

/// <summary>One line of a side panel list: when, in what colour, what it says, and which entry it is.</summary>
internal readonly record struct ListRow(uint TimeMs, Color Colour, string Text, int Index)
{
    /// <summary>
    /// The row's time in clock form, worked out from TimeMs by TimelineMath.
    /// </summary>
    internal string Clock => TimelineMath.Clock(TimeMs);
}
