using System;
using System.Collections.Generic;
using System.Globalization;
using Enemies;
using ForgeCore;
using ForgeUI;
using GameData;
using LevelGeneration;
using Localization;
using Player;
using SNetwork;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ForgeReplay;

internal static partial class ReplayScreen
{
    private static void Refresh(int slot, byte[] status, int health, PlayerKit kit)
    {
        CardHealth[slot] = health;
        Analysis analysis = Replayer.Report;
        // The status array, the kit and the report are compared by reference, so a new array with
        // the same bytes still rebuilds the card. Health is stored above this check, so it updates
        // on every call.
        if (status == CardStatus[slot] && kit == CardKit[slot] && ReferenceEquals(analysis, CardReport[slot]))
        {
            return;
        }

        CardStatus[slot] = status;
        CardKit[slot] = kit;
        CardReport[slot] = analysis;
        // Every block is reset before rebuilding, so a slot with no data this time shows nothing
        // left over from before.
        for (int i = 0; i < BlockSlots.Length; i++)
        {
            Blocks[slot, i] = NoBlock;
        }

        CarryNames[slot] = "";
        if (status == null)
        {
            CardDown[slot] = false;
            // With no status, the card shows a standing player with no infection and nothing in
            // hand.
            CardInfection[slot] = 0f;
            CardMove[slot] = 0;
            CardHeld[slot] = Player.InventorySlot.None;
            return;
        }

        // Fields are read in a fixed order: version, move, held slot, infection, primary, special,
        // tool, down flag. Reading one out of turn shifts every field after it.
        PayloadReader reader = new PayloadReader(status);
        reader.U(); // version
        CardMove[slot] = (int)reader.U();
        CardHeld[slot] = (Player.InventorySlot)(byte)reader.U();
        // Infection is recorded in hundredths: 45 reads as 0.45, and 250 is clamped to 1.
        CardInfection[slot] = Math.Clamp(reader.U() / 100f, 0f, 1f);
        ulong primary = reader.U();
        ulong special = reader.U();
        ulong tool = reader.U();
        CardDown[slot] = reader.U() == 1ul;
        string loadout = Loadouts[slot];
        Blocks[slot, 0] = AmmoBlock(loadout, slot, 0, 0, primary);
        Blocks[slot, 1] = AmmoBlock(loadout, slot, 1, 1, special);
        Blocks[slot, 2] = new CardBlock(GearTypeNames.Name(loadout, 2), "", -1f);
        Blocks[slot, 3] = AmmoBlock(loadout, slot, 3, 2, tool);
        // With an unknown kit, the consumable and pack blocks stay empty from the reset above.
        if (!kit.Known)
        {
            return;
        }

        if (kit.ConsumableItem != 0u)
        {
            Blocks[slot, 4] = new CardBlock(ItemNames.Name(kit.ConsumableItem),
                kit.ConsumableCount.ToString(CultureInfo.InvariantCulture), -1f);
        }

        if (kit.PackItem != 0u)
        {
            Blocks[slot, 5] = new CardBlock(ItemNames.Name(kit.PackItem),
                kit.PackCount.ToString(CultureInfo.InvariantCulture), -1f);
        }

        if (kit.CarryItem != 0u)
        {
            CarryNames[slot] = ItemNames.Name(kit.CarryItem);
        }
    }
}

internal static partial class ReplayScreen
{
    private static string MeleeWeapon(string loadout)
    {
        string name = Weapon(loadout, 10);
        // An empty weapon name falls back to the generic melee text.
        return name is { Length: > 0 } ? name : _ui.Text("feed.melee");
    }

    /// <summary>The name of the weapon in a line of a loadout, or nothing at all if the line
    /// does not hold one.</summary>
    private static string Weapon(string loadout, int wielded)
    {
        int line = Recorded.LineIndex(wielded);
        // A wielded value with no loadout line gives an empty name, not a failure.
        return line < 0 ? "" : GearTypeNames.Name(loadout, line);
    }

    /// <summary>What an enemy is called, from the data block it was built from.</summary>
    private static string EnemyName(ulong dataId)
    {
        string asset;
        try
        {
            // Any failure reading the block is treated as no name and falls back to the generic
            // text.
            EnemyDataBlock block = GameDataBlockBase<EnemyDataBlock>.GetBlock((uint)dataId);
            asset = block?.name;
        }
        catch (Exception)
        {
            asset = null;
        }

        if (asset == null)
        {
            return _ui.Text("feed.enemy");
        }

        string known = global::ForgeUI.UIKit.EnemyName(asset);
        if (known is not null)
        {
            return known;
        }

        // No known name: strip the data id and the prefix before the first underscore, and
        // read what is left as words.
        string suffix = "_" + dataId.ToString(CultureInfo.InvariantCulture);
        int underscore = asset.IndexOf('_');
        // The name is trimmed only if at least one character lies between the first underscore and
        // the id suffix. With id 31, "pre_big_runner_31" becomes "big runner", but "pre_31" keeps
        // its underscore and reads as "pre 31".
        if (asset.EndsWith(suffix, StringComparison.Ordinal) && underscore >= 0 && underscore < asset.Length - suffix.Length - 1)
        {
            asset = asset[(underscore + 1)..^suffix.Length];
        }

        return asset.Replace('_', ' ');
    }

    /// <summary>A highlight's button: go here. It puts the clock at the highlight's jump
    /// time; a boss kill watches the enemy, anything else follows the highlight's player.
    /// </summary>
    private static void PickHighlight(Highlight h)
    {
        Replayer.Jump(h.JumpMs);
        // Only an entity of 4 or more is watched as an enemy; any other highlight follows its
        // player. The clock jumps first, so the camera picks its target at the jump time.
        if (h.Kind == HighlightKind.BossKill && h.Entity >= 4)
        {
            ReplayCamera.WatchEnemy(h.Entity, true);
            ManualChoice();
            return;
        }

        WatchPlayer(h.Slot);
    }

    internal static string OpenHighlights(int number)
    {
        if (!_on || Replayer.Report == null)
        {
            return "no replay";
        }

        // The highlights list replaces any other open panel, and its scroll starts at the top.
        _showStats = _showLog = _showEvents = false;
        _showHighlights = true;
        _scroll = 0;
        // Numbers count from 1. Anything below 1 only opens the list, and a number past the end
        // opens it and reports that there is no such highlight.
        if (number < 1)
        {
            return "highlights open count=" + _highlights.Count;
        }

        if (number > _highlights.Count)
        {
            return "highlights open count=" + _highlights.Count + " no highlight " + number;
        }

        Highlight highlight = _highlights[number - 1];
        PickHighlight(highlight);
        return "highlight " + number + "/" + _highlights.Count + " kind=" + highlight.Kind
               + " at=" + highlight.TimeMs + "ms jump=" + highlight.JumpMs + "ms slot=" + highlight.Slot
               + " entity=" + highlight.Entity;
    }

    internal static string NumbersState() =>
        "damage numbers " + (NumbersOn ? "on" : "off")
        + " shown=" + Pops.Count + " made=" + PopsMade;

    /// <summary>Whose name goes over the men, and where the recent pings are.
    ///
    /// Worldspace, so it sits over what is being marked. Nothing is drawn below the given
    /// floor.</summary>
    private static void WorldMarks(
        HudCanvas c, WorldState state, Analysis analysis, uint now, HudBox screen, float floor)
    {
        // The floor is raised by 11, so points projecting just above the given floor are skipped
        // as well.
        floor += 11f;
        Camera camera = Players.WorldCamera();
        if (camera == null || !_outlines)
        {
            return;
        }

        int used = 0;
        for (int i = 0; i < 4; i++)
        {
            // The followed player gets no tag in eye view or first person, where the tag would sit
            // over the camera.
            if (!InRecording[i] || !state.Poses[i].Present
                || i == Replayer.Follow && (ReplayCamera.Mode == ViewMode.Eye || FirstPerson.Active))
            {
                continue;
            }

            // The tag is anchored 2 units above the recorded position.
            if (!state.Place(i, now, out float x, out float y, out float z, out _, out _,
                    out _, out _) || !OnScreen(camera, new Vector3(x, y + 2f, z), screen,
                    out float sx, out float sy) || sy < floor)
            {
                continue;
            }

            float wide = c.TextWidth(Names[i], TipPx, true) + TipPx;
            sy = TagFree(sx, sy, wide, used++);
            TagPlate(c, sx, sy, wide);
            c.Text(Names[i], sx, sy, TipPx, NameColour(i, SlotColour(i)), HudAlign.Center, true);
        }

        List<PingMark> marks = analysis.Pings;
        for (int j = marks.Count - 1; j >= 0; j--)
        {
            PingMark mark = marks[j];
            if (mark.TimeMs > now)
            {
                continue;
            }

            // Pings are walked newest first, which holds only while analysis.Pings is kept in time
            // order. The future check must come before this one: the subtraction is unsigned, and
            // a ping after now would wrap to a huge age and end the loop early.
            if (now - mark.TimeMs > 6000u)
            {
                break; // newest first, so the rest are older still
            }

            if (!OnScreen(camera, new Vector3(mark.X, mark.Y, mark.Z), screen, out float px, out float py)
                || py < floor)
            {
                continue;
            }

            Color tint = Fade(
                mark.Slot >= 0 ? SlotColour(mark.Slot) : UIKitColors.GameText,
                1f - (now - mark.TimeMs) / 6000f);
            c.Frame(px, py, 22f, 22f, 7f, tint);
            c.Rect(px, py, 5f, 5f, tint);
        }
    }

    /// <summary>Where a name tag can go without sitting on one already placed this frame:
    /// moved up a line past each one it would overlap.</summary>
    private static float TagFree(float x, float y, float width, int placed)
    {
        // Moving a tag up can make it overlap one it already passed, so the scan repeats until a
        // full pass moves nothing.
        bool moved = true;
        while (moved)
        {
            moved = false;
            for (int i = 0; i < placed; i++)
            {
                (float tagX, float tagY, float tagWidth) = TagsPlaced[i];
                // Tags overlap when their centres are closer than half their summed widths across
                // and closer than one list line up and down.
                if (Math.Abs(tagX - x) < (tagWidth + width) / 2f && Math.Abs(tagY - y) < ListLine)
                {
                    y = tagY + ListLine;
                    moved = true;
                }
            }
        }

        // The slot index is the count of tags placed this frame, so TagsPlaced must hold one entry
        // per player.
        TagsPlaced[placed] = (x, y, width);
        return y;
    }

    internal static void DamagePop(Vector3 at, float amount, bool weak, bool behind)
    {
        if (!_on || !NumbersOn || amount <= 0f)
        {
            return;
        }

        PopsMade++;
        // At the cap, the oldest number is dropped to make room for the new one.
        if (Pops.Count >= PopsMost)
        {
            Pops.RemoveAt(0);
        }

        // Values below Cut keep one decimal, so 2.5 shows "2.5" and 2.0 shows "2". Larger values
        // are rounded, so 37.6 shows "38". Weak takes the colour over behind.
        Pops.Add(new Pop(at, amount.ToString(amount < Cut ? "0.#" : "0", CultureInfo.InvariantCulture),
            weak ? UIKitColors.Warn : behind ? UIKitColors.Alert : UIKitColors.MenuOver,
            Frame.UnscaledTime));
    }

    private static void DamageNumbers(HudCanvas c, HudBox screen, float floor)
    {
        if (Pops.Count == 0)
        {
            return;
        }

        Camera camera = Players.WorldCamera();
        float now = Frame.UnscaledTime;
        // Expired numbers are dropped before the camera check, so they still age out while no
        // camera is available.
        Pops.RemoveAll(p => now - p.Born > 1f);
        if (camera == null)
        {
            return;
        }

        foreach (Pop pop in Pops)
        {
            float age = (now - pop.Born) / 1f;
            if (!OnScreen(camera, pop.At + Vec.Up * (PopRise * age), screen, out float x, out float y)
                || y < floor)
            {
                continue;
            }

            // Numbers fade only over the last 0.3 of their second: at age 0.85 the alpha is 0.5.
            c.Text(pop.Text, x, y, RatingPad, Fade(pop.Colour, age > 0.7f ? (1f - age) / 0.3f : 1f),
                HudAlign.Center, true);
        }
    }

    /// <summary>Which enemy the pointer is over - asked of the replay's own puppet set, by
    /// where each visible puppet's centre lands on the screen.</summary>
    internal static int EnemyUnderPointer()
    {
        HudElement hud = _hud;
        Camera camera = Players.WorldCamera();
        if (hud == null || camera == null || !HudPointer.Position(hud, out float px, out float py)
            || !HudPointer.ScreenBounds(hud, out float left, out float bottom, out float right, out float top))
        {
            return -1;
        }

        HudBox screen = new HudBox(left, bottom, right, top);
        int best = -1;
        // Squared distances are compared, so no square root is needed: this is a 48 pixel reach.
        float bestGap = 48f * 48f;
        foreach ((int index, EnemyAgent enemy) in Puppeteer.Visible())
        {
            if (enemy == null || enemy.WasCollected
                || !OnScreen(camera, enemy.transform.position + Vec.Up, screen, out float x, out float y))
            {
                continue;
            }

            // Picked by where its centre lands: the nearest to the pointer within reach.
            float gap = (x - px) * (x - px) + (y - py) * (y - py);
            if (gap < bestGap)
            {
                bestGap = gap;
                best = index;
            }
        }

        return best;
    }

    /// <summary>Where in the view a spot of the mission is - projected. Off the side of it
    /// or behind the camera counts as not on screen.</summary>
    private static bool OnScreen(Camera camera, Vector3 world, HudBox screen, out float x, out float y)
    {
        Vector3 viewport = camera.WorldToViewportPoint(world);
        x = screen.Left + viewport.x * (screen.Right - screen.Left);
        y = screen.Bottom + viewport.y * (screen.Top - screen.Bottom);
        // x and y are filled in even when the point is off screen or behind the camera. Only the
        // return value says whether to use them.
        return viewport.z > 0f && viewport.x is >= 0f and <= 1f && viewport.y is >= 0f and <= 1f;
    }

    /// <summary>What the followed man does at a terminal, shown while he is at one.
    ///
    /// It takes the terminal he is at, or else the one the latest line came from, shows that
    /// terminal's output and, below it, what was typed at it last.</summary>
    private static void TerminalScreen(
        HudCanvas c, Analysis analysis, uint now, float centre, float middle, float room)
    {
        int slot = Replayer.Follow;
        // The screen is skipped when the room is too narrow, when no player slot is followed, or
        // when the followed card's move state is not 9.
        if (room < TerminalMin || slot is < 0 or > 3 || CardMove[slot] != 9)
        {
            return;
        }

        float width = Math.Min(room, 860f);
        List<TerminalText> texts = analysis.TerminalTexts;
        // The newest line up to now.
        int at = texts.Count - 1;
        // Steps back past lines later than now, so at ends on the newest line at or before now, or
        // at -1 if there is none.
        while (at >= 0 && texts[at].TimeMs > now)
        {
            at--;
        }

        bool found = analysis.TerminalOf(slot, now, out ulong terminal);
        if (!found)
        {
            // Not at one now: the terminal of the newest line.
            if (at < 0)
            {
                return;
            }

            terminal = texts[at].Terminal;
        }

        // The typed line for that terminal, however far back it is.
        string typedNow = null;
        // Takes the newest line of this terminal at or before now. If that line is output rather
        // than typed, the typed row shows an empty prompt. If the terminal has no lines at all,
        // typedNow stays null.
        for (int i = at; i >= 0 && typedNow == null; i--)
        {
            if (texts[i].Terminal == terminal)
            {
                typedNow = texts[i].Typed ? texts[i].Text : "";
            }
        }

        // Laid out again only when the lines, the terminal, the newest line or the width
        // change.
        if (!ReferenceEquals(_terminalBuilt.Item1, texts) || _terminalBuilt.Item2 != terminal
            || _terminalBuilt.Item3 != at || _terminalBuilt.Item4 != width)
        {
            TerminalLayout(c, texts, terminal, at, width - 32f);
            _terminalBuilt = (texts, terminal, at, width);
        }

        // The title is rebuilt only when the slot or the name instance changes, not on every
        // frame.
        if (slot != _terminalTitleSlot || !ReferenceEquals(Names[slot], _terminalTitleName))
        {
            _terminalTitleSlot = slot;
            _terminalTitleName = Names[slot];
            _terminalTitle = _ui.Text("terminal.title", Names[slot]);
        }

        bool empty = TerminalShown.Count == 0;
        // Rows are the title, the output (at least one row) and the typed line, at 26 each, plus
        // 24 of padding. Three output rows give 5 * 26 + 24 = 154.
        float height = (2 + (empty ? 1 : TerminalShown.Count)) * 26f + 24f;
        Chrome(c, new HudBox(centre - width / 2f, middle - height / 2f,
            centre + width / 2f, middle + height / 2f));
        c.Text(c.FitText(_terminalTitle, TipPx, true, width - 32f), centre - width / 2f + TipPx,
            middle + height / 2f - 12f - 13f, TipPx,
            NameColour(slot, SlotColour(slot)), HudAlign.Left, true);
        float row = middle + height / 2f - 12f - 13f - 26f;
        // A terminal with nothing on it yet says so in one row.
        if (empty)
        {
            c.Text(c.FitText(_ui.Text("terminal.empty"), TipPx, false, width - 32f), centre - width / 2f + TipPx, row, TipPx,
                Fade(UIKitColors.GameText, 0.7f), HudAlign.Left, false);
            row -= 26f;
        }

        foreach ((string column, string line) in TerminalShown)
        {
            if (!string.IsNullOrEmpty(column))
            {
                c.Text(column, centre - width / 2f + TipPx, row, TipPx,
                    UIKitColors.GameText, HudAlign.Left, false);
            }

            if (line.Length > 0)
            {
                c.Text(line, centre - width / 2f + TipPx + (column == null ? 0f : _terminalColumn),
                    row, TipPx, UIKitColors.GameText, HudAlign.Left, false);
            }

            row -= 26f;
        }

        string typed = typedNow ?? "";
        if (!ReferenceEquals(typed, _typedRaw))
        {
            _typedRaw = typed;
            _typedLine = "> " + typed;
        }

        c.Text(c.FitText(_typedLine, TipPx, true, width - 32f),
            centre - width / 2f + TipPx, row, TipPx, UIKitColors.MenuOver, HudAlign.Left, true);
    }

    /// <summary>What the terminal shows of its output lines - laid out once per change, then
    /// read every frame until the next one.</summary>
    private static void TerminalLayout(HudCanvas c, List<TerminalText> texts, ulong terminal, int last, float width)
    {
        // Walk back over this terminal's output lines - not the typed ones - as many as the
        // rows hold, with a column for the name a line starts with.
        TerminalSource.Clear();
        for (int i = last; i >= 0 && TerminalSource.Count < TerminalRows; i--)
        {
            if (texts[i].Terminal == terminal && !texts[i].Typed)
            {
                TerminalSource.Add(texts[i]);
            }
        }

        // Lines were gathered newest first and are reversed so the oldest shows at the top.
        TerminalSource.Reverse();
        // Sized to what the widest name actually takes, up to a limit.
        _terminalColumn = 0f;
        foreach (TerminalText text in TerminalSource)
        {
            if (!string.IsNullOrEmpty(text.Column))
            {
                // The column fits the widest name plus 24, and is capped at 45% of the width so
                // the text keeps room.
                _terminalColumn = Math.Max(_terminalColumn, c.TextWidth(text.Column, TipPx, false) + 24f);
            }
        }

        _terminalColumn = Math.Min(_terminalColumn, width * 0.45f);
        TerminalShown.Clear();
        foreach (TerminalText text in TerminalSource)
        {
            c.Wrap(text.Text, TipPx, false, text.Column is null ? width : width - _terminalColumn,
                TerminalBroken);
            if (TerminalBroken.Count == 0)
            {
                // A line that wraps to nothing still takes one blank row, so the spacing between
                // lines holds.
                TerminalBroken.Add("");
            }

            for (int piece = 0; piece < TerminalBroken.Count; piece++)
            {
                // A null column means the line has no name column and uses the full width. An
                // empty string on continuation rows keeps those rows indented under the column.
                TerminalShown.Add((text.Column is null ? null
                    : piece == 0 ? c.FitText(text.Column, TipPx, false, _terminalColumn - 8f) : "",
                    TerminalBroken[piece]));
            }
        }

        // Wrapping can give more rows than TerminalRows. Only the newest rows are kept.
        if (TerminalShown.Count > TerminalRows)
        {
            TerminalShown.RemoveRange(0, TerminalShown.Count - TerminalRows);
        }
    }

    /// <summary>A recorded objective: its layer and state for the screen, and its text for
    /// the line.</summary>
    private static (string Screen, string Line) ObjectiveLine(int layer, ulong status, ulong extra)
    {
        string where = _ui.Text("objective.layer" + layer);
        // Status 40 and above reads as done, 30 to 39 as partly done, and anything lower as
        // active.
        string state = _ui.Text(status >= 40 ? "objective.done" : status >= 30 ? "objective.partly" : "objective.active");
        string text = "";
        try
        {
            LG_LayerType kind = (LG_LayerType)(byte)layer;
            // Only the low byte of extra is used as the objective's index within the layer.
            if (WardenObjectiveManager.TryGetWardenObjectiveDataForLayer(kind,
                    (int)(extra & 255ul), out WardenObjectiveDataBlock data))
            {
                // Its text with the fragments filled in and the tags taken out.
                LocalizedText line = data?.MainObjective;
                if (line is not null)
                {
                    text = Analysis.Untagged(
                        WardenObjectiveManager.ReplaceFragmentsInString(kind,
                            (int)(extra & 255ul), GameText.Read(line), false) ?? "");
                }
            }
        }
        catch (Exception ex)
        {
            // A failed read leaves the objective text empty; the layer and state still show.
            Skipped.Note("the text of a recorded objective could not be read", ex.Message);
        }

        return (where + "  ·  " + state, text);
    }

    /// <summary>Turns the name tags and marks on or off, and the allies' outlines with them.</summary>
    private static void SetOutlines(bool on)
    {
        _outlines = on;
        ReplayAssist.Allies = on;
    }

    /// <summary>Leave replay: pause its clock and leave the session hub.</summary>
    internal static void Exit()
    {
        // The clock is paused first, so it stays paused even if leaving the hub throws.
        Replayer.Clock?.Pause();
        try
        {
            SNet.SessionHub.LeaveHub(false);
        }
        catch (Exception ex)
        {
            Plugin.Logger.Error("Leaving the replay failed: " + ex.Message);
        }
    }

    /// <summary>The broken lines of a text. The screens ask for these every frame and the
    /// answer does not change: keyed, so the wordwrap runs once per text, size and width.</summary>
    private static List<string> Wrapped(HudCanvas c, string text, float px, bool bold, float width)
    {
        var key = (text, px, bold, width);
        if (WrapCache.TryGetValue(key, out List<string> lines))
        {
            return lines;
        }

        var broken = new List<string>();
        // Carriage returns are removed before wrapping; the cache key keeps the raw text.
        c.Wrap(text.Replace("\r", ""), px, bold, width, broken);
        // At 1024 entries the whole cache is cleared rather than trimmed. The lists it returns are
        // shared between callers and must not be changed.
        if (WrapCache.Count >= 1024)
        {
            WrapCache.Clear();
        }

        return WrapCache[key] = broken;
    }

    /// <summary>One rounded plate with a line round it: the backing the screen's panels are
    /// drawn on.</summary>
    private static void Chrome(HudCanvas c, HudBox box)
    {
        float cx = (box.Left + box.Right) / 2f;
        float cy = (box.Bottom + box.Top) / 2f;
        // Rounded corners, within the same width as the plain box.
        c.Plate(cx, cy, box.Width, box.Height, Cut, Plate(1f));
        c.Frame(cx, cy, box.Width, box.Height, Cut, Fade(ReplayPlate.Line, 0.75f));
    }

    /// <summary>The strip along the top of a floating panel: its title over a light band.</summary>
    private static void PanelHead(HudCanvas c, HudBox box, string title)
    {
        c.Rect((box.Left + box.Right) / 2f, box.Top - 25f + 2f, box.Width - 8f,
            46f, Fade(ReplayPlate.Line, 0.14f));
        c.Text(title, box.Left + RatingPad, box.Top - 25f, 20f, UIKitColors.MenuOver,
            HudAlign.Left, true);
    }

    /// <summary>Opens the world layer and the overlay for a frame's drawing.</summary>
    private static void BeginLayers(HudCanvas world, HudCanvas over)
    {
        world.Begin();
        over.Begin();
    }

    private static void EndLayers(HudCanvas c, HudCanvas world, HudCanvas over)
    {
        c.End();
        world.End();
        over.End();
    }

    private static void Draw(WorldState state, Analysis analysis, uint now)
    {
        HudElement hud = _hud;
        HudCanvas canvas = _canvas;
        HudCanvas world = _world;
        HudCanvas over = _over;
        // If canvas.Begin fails, the layers are never begun, so nothing is ended here.
        if (hud is null || canvas is null || world is null || over is null || !canvas.Begin())
        {
            return; // nothing to draw on yet
        }

        // The world layer and the overlay are begun and ended with the screen's own canvas.
        BeginLayers(world, over);

        if (!HudPointer.ScreenBounds(hud, out float left, out float bottom, out float right, out float top))
        {
            // Every return once the layers are begun must end all three canvases.
            EndLayers(canvas, world, over);
            return;
        }

        var screen = new HudBox(left, bottom, right, top);
        float centre = (left + right) / 2f;
        float middle = (bottom + top) / 2f;

        // UI hidden: only the hint for showing it again, and the leaving screen.
        if (Hidden)
        {
            PointerOnHud = false;
            WheelTaken = false;
            _hints?.Hide();
            if (!ReplayCamera.Flying)
            {
                canvas.Text(_ui.Text("screen.showui", ReplayKeys.Name(ReplayKeys.HideUi)),
                    right - ForgeUI.UIKit.SafeMargin, bottom + ForgeUI.UIKit.SafeMargin + 12f,
                    TipPx,
                    Fade(UIKitColors.GameText, PopRise), HudAlign.Right, false);
            }

            if (_closeFrom >= 0f)
            {
                Leaving(hud, over, centre, middle);
            }

            EndLayers(canvas, world, over);
            return;
        }

        ReplayZones zones = ReplayZones.Of(
            screen,
            ForgeUI.UIKit.SafeMargin,
            _bar?.Height ?? 0f,
            44f,
            12f,
            CardWide,
            TabsWidth(canvas));
        HudBox work = zones.Work;

        bool pinned = _pinKeys || _overKeys;
        bool scoring = (_board || ReplayKeys.Held(ReplayKeys.Scores)) && analysis is not null;
        bool pointerHere = HudPointer.Position(hud, out float hx, out float hy);
        bool On(HudBox box) =>
            pointerHere && hx >= box.Left && hx <= box.Right && hy >= box.Bottom && hy <= box.Top;
        // Keeps last frame's value before PointerOnHud is worked out again for this frame.
        _onHudBefore = PointerOnHud;
        bool missionHover = On(_missionBox);
        PointerOnHud = !pointerHere || hy < zones.Bottom.Top
            || hx > zones.Cards.Left - 12f
            || On(zones.Views) || On(zones.Tabs) || On(zones.Hints)
            || missionHover || _showMenu || pinned || _showLog || _showEvents || _showStats || _showHighlights
            || scoring;

        Chrome(canvas, zones.Bottom);
        Buttons(hud, canvas, zones.Corner.Right, zones.Corner.Top - 22f);
        float tabsY = zones.Tabs.Bottom + 22f;
        Hints(zones.Hints.Right, zones.Hints.Bottom + 22f, zones.Hints.Width);
        float viewsTop = CameraButtons(canvas, zones.Views.Right, tabsY);
        InfoLine(canvas, state, new HudBox(zones.Tabs.Right + 24f, zones.Views.Bottom,
            viewsTop - 24f, zones.Views.Top), tabsY);
        Tabs(canvas, zones.Tabs.Left, tabsY);

        float menuWidth = _showMenu ? MenuWidth(canvas, work.Width) : 0f;
        if (!pinned)
        {
            Cards(hud, canvas, state, zones.Cards);
        }

        bool stats = _showStats && !scoring && analysis is not null && !pinned;

        // The mission box is drawn tall while the mission is busy, unless the statistics
        // panel needs the room.
        bool tall = MissionBusy(state) && (!stats || StatsWanted() <= zones.Mission.Height - _missionFull - 12f);
        float missionY = pinned ? work.Top : Mission(canvas, state, zones.Mission.Left, work.Top, zones.Mission.Width, tall);
        if (tall && !pinned)
        {
            _missionFull = work.Top - missionY;
        }

        _missionBox = pinned ? default : new HudBox(zones.Mission.Left, missionY, zones.Mission.Right, work.Top);
        if (!pinned && !tall && missionHover && ReplayCamera.Ui)
        {
            // When the pointer is over the short mission box, the tall one is drawn on the overlay
            // as a popup, and the hover box grows to match it.
            _missionBox = new HudBox(zones.Mission.Left, Mission(over, state, zones.Mission.Left, work.Top, zones.Mission.Width, true), zones.Mission.Right, work.Top);
            using ForgeUI.PopupScope popup = HudPointer.Popup(
                hud, (_missionBox.Left + _missionBox.Right) / 2f, (_missionBox.Bottom + _missionBox.Top) / 2f,
                _missionBox.Width, _missionBox.Top - _missionBox.Bottom);
        }

        HudBox panels = zones.Panels(missionY - 12f, 12f);
        // rightLimit stays at work.Left when no side panel is drawn. The game log and terminal
        // screen read that as "no panel" and use the full middle.
        float rightLimit = work.Left;
        _overPanel = false;
        if (analysis is not null && !pinned)
        {
            if (stats)
            {
                rightLimit = Stats(hud, canvas, over, panels, false);
            }
            else if (_showLog)
            {
                rightLimit = ListPanel(hud, canvas, 0, _ui.Text("screen.chat"), _ui.Text("chat.none"), ChatRows, now, panels);
            }
            else if (_showEvents)
            {
                rightLimit = ListPanel(hud, canvas, 1, _ui.Text("screen.events"), _ui.Text("events.none"), EventRows, now, panels);
            }
            else if (_showHighlights)
            {
                rightLimit = ListPanel(hud, canvas, 2, _ui.Text("screen.highlights"), _ui.Text("highlights.none"), HighlightRows, now, panels);
            }
            else
            {
                Popups(canvas, analysis, now, panels.Left, panels.Bottom,
                    Math.Min(panels.Width, 860f));
            }
        }

        float gameLeft = rightLimit > work.Left ? Math.Max(zones.Middle.Left, rightLimit + 12f)
            : zones.Middle.Left;
        float gameWide = zones.Middle.Right - gameLeft;
        if (gameWide >= 320f && !pinned)
        {
            float mx = (gameLeft + zones.Middle.Right) / 2f;
            float my = zones.Middle.Top;
            if (_paceFrom > 0f)
            {
                Pill(canvas, _ui.Text("pace.idle"), mx, my - 17f, UIKitColors.Warn);
                my -= MenuRow;
            }

            if (analysis is not null)
            {
                my = GameLog(canvas, analysis, now, mx, my, gameWide);
            }

            my = ScanBars(canvas, state, mx, my, gameWide);
            Toasts(canvas, mx, my, gameWide);
        }

        // What the followed player types at a terminal, between the panels and the cards.
        if (analysis is not null && !pinned)
        {
            TerminalScreen(canvas, analysis, now,
                rightLimit > work.Left ? (rightLimit + zones.Cards.Left) / 2f : (work.Left + zones.Cards.Left) / 2f,
                middle, zones.Cards.Left - rightLimit - 24f);
        }

        // The marks in the world go on the world layer.
        if (analysis is not null)
        {
            WorldMarks(world, state, analysis, now, screen, work.Bottom);
            DamageNumbers(world, screen, work.Bottom);
        }

        // The combat score, on the overlay over whatever else is up.
        if (scoring && !pinned)
        {
            Stats(hud, over, over, work, true);
        }

        if (pinned)
        {
            KeysHelp(hud, over, work);
        }
        else
        {
            KeysHidden();
            if (_showMenu)
            {
                Menu(hud, over, _menuRight, zones.Corner.Bottom, menuWidth);
            }
        }

        if (_closeFrom >= 0f)
        {
            Leaving(hud, over, centre, middle);
        }

        // The wheel belongs to the screen over a panel or over the bottom bar.
        WheelTaken = ReplayCamera.Ui && pointerHere && (_overPanel || hy < zones.Bottom.Top);
        EndLayers(canvas, world, over);
    }

    private static void Pill(HudCanvas c, string text, float x, float y, Color ink)
    {
        float width = c.TextWidth(text, 17f, true) + 24f;
        c.Plate(x, y, width, 34f, 6f, Plate(1f));
        c.Text(text, x, y, 17f, ink, HudAlign.Center, true);
    }

    /// <summary>A command that opens one of the screen's views by name, or sets the name
    /// shown for a slot; one line says what was opened.</summary>
    internal static string Show(string what)
    {
        if (!_on)
        {
            return "no replay";
        }

        // name:<slot>:<name> - the name shown for a slot.
        if (what.StartsWith("name:", StringComparison.Ordinal))
        {
            // Split into at most three parts, so a shown name may itself hold colons.
            string[] parts = what.Split(':', 3);
            if (parts.Length == 3 && int.TryParse(parts[1], out int slot) && slot is >= 0 and < 4)
            {
                Names[slot] = parts[2];
                BuildTeamTable();
                return "slot " + slot + " shown as " + parts[2];
            }
        }

        // A "name:" command with a bad slot falls through to here: it closes every view and
        // reports it as opened. Any name not listed below does the same.
        _pinKeys = _showMenu = _board = _showHighlights = _showStats = _showLog = _showEvents = false;
        _scroll = 0;
        switch (what)
        {
            case "events":
                _showEvents = true;
                break;
            case "highlights":
                _showHighlights = true;
                break;
            case "chat":
                _showLog = true;
                break;
            case "stats:team" or "stats":
                _showStats = true;
                _page = StatsPage.Team;
                break;
            case "stats:weapons":
                _showStats = true;
                _page = StatsPage.Weapons;
                break;
            case "stats:enemies":
                _showStats = true;
                _page = StatsPage.Enemies;
                break;
            case "stats:supplies":
                _showStats = true;
                _page = StatsPage.Resources;
                break;
            case "stats:level":
                _showStats = true;
                _page = StatsPage.Level;
                break;
            case "stats:rating":
                _showStats = true;
                _page = StatsPage.Rating;
                break;
            case "board":
                _board = true;
                break;
            case "keys":
                _pinKeys = true;
                break;
            case "view":
                _showMenu = true;
                break;
        }

        return "open: " + what;
    }
}
