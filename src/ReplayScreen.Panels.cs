/*
 * Draws the replay screen's side panels onto a HudCanvas: a mission box with objectives, timer and
 * reactor text, four player cards, the top-right buttons and view menu, a key help popup, and
 * scrolling event lists. Layout runs top-down, with each step lowering a running y, and several
 * functions return where they stopped (a bottom y, a right edge or a width) so callers can stack
 * what comes next. Objective stages are read from the WorldState on every call through Objective,
 * which caches each layer's title and text in ObjectiveSeen and ObjectiveTexts for the other
 * mission methods. Static fields carry pointer and toggle state from one frame to the next:
 * _cardsOpen, _scroll, _showMenu, _pinKeys and the hover flags.
 */
using System;
using System.Collections.Generic;
using ForgeCore;
using ForgeUI;
using UnityEngine;

namespace ForgeReplay;

static partial class ReplayScreen
{
    /// <summary>
    /// Lays out the title row first, then either the full detail (whole) or a single
    /// current-objective line, lowering y after each piece. The chrome box and left accent stripe
    /// are drawn last because their height is only known from the final y. Returns the panel's
    /// bottom so the caller can place the next element below it.
    /// </summary>
    static float Mission(HudCanvas c, WorldState state, float left, float top, float width, bool whole)
    {
        float x = left + 20f;
        float inner = width - MenuRow;
        string badge = _ui.Text("screen.replay");
        // The badge is measured first so the title can be fitted into the width left over after
        // the badge and a 12 px gap, keeping both on one line.
        float badgeWidth = c.TextWidth(badge, BlockPx, true) + TipPx;
        float y = top - ListLine;
        string title = c.FitText(_title, 26f, true, inner - badgeWidth - 12f);
        float titleWidth = c.Text(title, x, y, 26f, UIKitColors.MenuOver, HudAlign.Left, true);
        // Rect takes a centre point, so the badge sits at title end + 12 + half its width. This
        // uses the width Text returned for the fitted title.
        c.Rect(x + titleWidth + 12f + badgeWidth / 2f, y, badgeWidth, 26f, UIKitColors.Alert);
        c.Text(badge, x + titleWidth + 12f + badgeWidth / 2f, y, BlockPx, White, HudAlign.Center, true);
        y -= TipPx;

        if (whole)
        {
            if (_subtitle.Length > 0)
            {
                foreach (string line in Wrapped(c, _subtitle, TipPx, false, inner))
                {
                    // Each wrapped subtitle line uses 26 px in total, 13 above and 13 below its
                    // position.
                    y -= 13f;
                    c.Text(line, x, y, TipPx, Fade(UIKitColors.GameText, 0.8f), HudAlign.Left, false);
                    y -= 13f;
                }
            }
            y = MissionDetail(c, state, x, y, inner);
        }
        else
        {
            string objective = CurrentObjective(state);
            if (!string.IsNullOrEmpty(objective))
            {
                y -= BlockPx;
                c.Text(c.FitText(objective, TipPx, false, inner), x, y, TipPx,
                    UIKitColors.GameText, HudAlign.Left, false);
                y -= 13f;
            }
        }

        // 12 px of padding below the last content. The stripe is centred between top and bottom
        // and is TipPx shorter than the box.
        float bottom = y - 12f;
        Chrome(c, new HudBox(left, bottom, left + width, top));
        c.Rect(left + 3f, (top + bottom) / 2f, 4f, top - bottom - TipPx, UIKitColors.Alert);
        return bottom;
    }

    /// <summary>
    /// Returns the stage for one objective layer, or 0 when the state has no Objective entry for
    /// it. The payload holds three unsigned values: the first is skipped, then come stage and step.
    /// </summary>
    static ulong Objective(WorldState state, int layer)
    {
        if (!state.Objects.TryGetValue((EventKind.Objective, (ulong)layer), out byte[] payload)) return 0;
        var reader = new PayloadReader(payload);
        reader.U();
        ulong stage = reader.U();
        ulong step = reader.U();
        // ObjectiveLine runs only when a nonzero stage comes with a new (stage, step) pair or when
        // no title is cached yet. The cached text is kept while the stage is 0, and callers read
        // ObjectiveTexts only for layers that just returned a nonzero stage.
        if (stage != 0 && (ObjectiveSeen[layer] != (stage, step) || ObjectiveTexts[layer].Item1 == null))
        {
            ObjectiveSeen[layer] = (stage, step);
            ObjectiveTexts[layer] = ObjectiveLine(layer, stage, step);
        }
        return stage;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the result is true when more than one layer is active,
    /// or when a timer exists and is active, or when any ReactorText extra is present. Example:
    /// layers 0 and 2 with nonzero stages give layers = 2, which returns true before the timer is
    /// checked.
    /// </summary>
    static bool MissionBusy(WorldState state)
    {
        int layers = 0;
        for (int layer = 0; layer < 3; layer++)
            if (Objective(state, layer) != 0) layers++;
        if (layers > 1 || ReplayExtras.Timer(state, out TimerShown timer) && timer.Active) return true;
        foreach (var (key, _) in state.Extras)
            if (key.Kind == EventKind.ReactorText) return true;
        return false;
    }

    /// <summary>
    /// Picks the first layer whose stage is between 1 and 39; MissionDetail treats 40 and above as
    /// done. If none qualifies, a finished layer 0 still counts. Example: layer 0 at stage 45 and
    /// layer 1 at stage 3 gives layer 1, while layer 0 at 45 alone gives layer 0.
    /// </summary>
    static string CurrentObjective(WorldState state)
    {
        int shown = -1;
        for (int layer = 0; layer < 3 && shown < 0; layer++)
        {
            ulong stage = Objective(state, layer);
            if (stage > 0 && stage < 40) shown = layer;
        }
        if (shown < 0 && Objective(state, 0) != 0) shown = 0;
        // Returns an empty string when every layer's stage is 0. Otherwise it returns the cached
        // text, or the title when the text is empty.
        if (shown < 0) return "";
        var (title, text) = ObjectiveTexts[shown];
        return text.Length > 0 ? text : title;
    }

    /// <summary>
    /// For each active layer it draws a titled block: the layer colour, or Good once the stage
    /// reaches 40, then the wrapped text and a side stripe. The timer lines and reactor lines
    /// follow. Returns the y below the last thing drawn.
    /// </summary>
    static float MissionDetail(HudCanvas c, WorldState state, float x, float y, float inner)
    {
        bool ruled = false;
        for (int layer = 0; layer < 3; layer++)
        {
            ulong stage = Objective(state, layer);
            if (stage == 0) continue;
            bool done = stage >= 40;
            Color layerColour = layer switch
            {
                0 => UIKitColors.MenuOver,
                1 => UIKitColors.Warn,
                _ => UIKitColors.Infection,
            };
            // The divider is drawn once, above the first active layer only, so no divider appears
            // when every layer has stage 0.
            if (!ruled)
            {
                y -= 8f;
                c.Rect(x + inner / 2f, y, inner, 1.5f, Fade(ReplayPlate.Line, 0.5f));
                y -= 4f;
                ruled = true;
            }

            float blockTop = y;
            y -= RatingGap;
            c.Text(ObjectiveTexts[layer].Item1, x + 12f, y, TipPx,
                done ? UIKitColors.Good : layerColour, HudAlign.Left, true);
            y -= RatingGap;
            foreach (string line in Wrapped(c, ObjectiveTexts[layer].Item2, TipPx, false, inner - 12f))
            {
                y -= 12f;
                c.Text(line, x + 12f, y, TipPx,
                    done ? Fade(UIKitColors.GameText, 0.7f) : UIKitColors.GameText, HudAlign.Left, false);
                y -= 13f;
            }
            // The stripe is drawn after the text because its height spans from blockTop down to
            // the final y, minus 6 px.
            c.Rect(x + 2f, (blockTop + y) / 2f, 3f, blockTop - y - 6f, done ? UIKitColors.Good : layerColour);
            y -= 4f;
        }

        if (ReplayExtras.Timer(state, out TimerShown timer) && timer.Active)
        {
            // The timer string is rebuilt only when the seconds or the title change, and it is
            // cached in static fields between frames. Negative seconds clamp to 0 before being
            // turned into milliseconds, for example 90 s becomes 90000 ms.
            if (timer.Seconds != _timerSeconds || timer.Title != _timerTitle)
            {
                _timerSeconds = timer.Seconds;
                _timerTitle = timer.Title;
                _timerText = Analysis.Untagged(timer.Title) + "  "
                    + TimelineMath.Clock((uint)(Math.Max(0, timer.Seconds) * 1000));
            }
            y -= TipPx;
            foreach (string line in Wrapped(c, _timerText, RatingPad, true, inner))
            {
                // Blinking timers use the Alert colour. Each wrapped line steps down 26 px at the
                // larger RatingPad size.
                c.Text(line, x, y, RatingPad,
                    timer.Blinking ? UIKitColors.Alert : UIKitColors.MenuOver, HudAlign.Left, true);
                y -= 26f;
            }
        }

        foreach (var (key, payload) in state.Extras)
        {
            if (key.Kind != EventKind.ReactorText) continue;
            // A single cache slot (_reactorPayload, _reactorText) serves every ReactorText entry.
            // The text is recomputed whenever the current entry's payload differs from the one
            // stored last. When ReplayExtras.ReactorText returns false, the cached text becomes
            // empty.
            if (payload != _reactorPayload)
            {
                _reactorPayload = payload;
                _reactorText = ReplayExtras.ReactorText(state, key.Key, out string status, out string name, out string extra)
                    ? Analysis.Untagged(name + " " + status + " " + extra).Replace('\n', ' ')
                    : "";
            }
            foreach (string line in Wrapped(c, _reactorText, TipPx, false, inner))
            {
                y -= 13f;
                c.Text(line, x, y, TipPx, UIKitColors.Warn, HudAlign.Left, false);
                y -= 13f;
            }
        }
        return y;
    }

    /// <summary>
    /// Refreshes the per-slot card data for all four slots, then shares the zone height among
    /// filled cards. Each empty slot takes CardEmpty, and RatingPad is reserved. Example: with 2
    /// filled, card = min(CardMost, (Height − RatingPad − 2·CardEmpty) / 2). Math.Max(1, count)
    /// keeps the divisor nonzero when no slot is filled.
    /// </summary>
    static void Cards(HudElement hud, HudCanvas c, WorldState state, HudBox zone)
    {
        int count = 0;
        for (int i = 0; i < 4; i++)
        {
            ref Pose pose = ref state.Poses[i];
            // Passing -1 as the pose state marks a slot whose pose is not present.
            Refresh(i, state.PlayerStatus[i], pose.Present ? pose.State : -1, state.PlayerKits[i]);
            // The assignment stores CardFilled[i] and tests it in one step: a slot is filled if it
            // is in the recording, or if it is not Known but has a present pose.
            if (CardFilled[i] = InRecording[i] || (!Known[i] && pose.Present)) count++;
        }
        float card = Math.Min(CardMost, (zone.Height - RatingPad - (4 - count) * CardEmpty) / Math.Max(1, count));
        // Cards only expand when the pointer was over the column last frame and the shared height
        // leaves more than CardShort per card.
        bool details = _cardsOpen && card > CardShort;
        float width = details ? zone.Width : Math.Min(CardNarrow, zone.Width);

        float top = zone.Top;
        for (int i = 0; i < 4; i++)
        {
            // Boxes are right-aligned in the zone and stacked downward from its top, with CardGap
            // between them.
            float height = !CardFilled[i] ? CardEmpty : details ? card : CardShort;
            HudBox box = new(zone.Right - width, top - height, zone.Right, top);
            Card(hud, c, state, i, state.Poses[i].Present, CardFilled[i], details, box);
            top -= height + CardGap;
        }

        // Adding CardGap back removes the trailing gap. _cardsOpen is measured over the whole
        // drawn column after drawing and takes effect on the next frame.
        float bottom = top + CardGap;
        _cardsOpen = HudPointer.Over(
            hud, zone.Right - width / 2f, (zone.Top + bottom) / 2f, width, zone.Top - bottom);
    }

    /// <summary>
    /// Draws one card. Empty slots show only the number and an empty label. Filled slots get status
    /// tags placed right to left, a name fitted into what is left, health, infection and stamina
    /// bars, and, when open, the block grid.
    /// </summary>
    static void Card(
        HudElement hud, HudCanvas c, WorldState state, int slot, bool present,
        bool filled, bool open, HudBox box)
    {
        float width = box.Width, height = box.Height;
        float cx = (box.Left + box.Right) / 2f, cy = (box.Bottom + box.Top) / 2f;
        Color colour = SlotColour(slot);
        // Selection and hover apply only to filled slots, so empty cards neither highlight nor
        // take clicks.
        bool selected = filled && slot == Replayer.Follow;
        bool hover = filled && HudPointer.Hover(hud, cx, cy, width, height);
        c.Plate(cx, cy, width, height, Cut, Plate(1f));
        c.Pointed(cx, cy, width, height, Cut, UIKitColors.MenuOver,
            hover, hover && HudPointer.PressedOn(hud, cx, cy, width, height), selected);

        c.Rect(box.Left + 4f, cy, 5f, height - 12f, filled ? colour : Fade(colour, TapSeconds));

        float titleY = filled ? box.Top - 22f : cy;
        c.Text(Numbers[slot], box.Left + 24f, titleY, RatingPad,
            filled ? colour : Fade(colour, 0.5f), HudAlign.Center, true);

        float left = box.Left + MenuRow;
        if (!filled)
        {
            c.Text(_ui.Text("player.empty"), left, titleY, RatingPad,
                Fade(UIKitColors.GameText, 0.55f), HudAlign.Left, true);
            return;
        }

        float edge = box.Left + RatingPad;
        float right = box.Right - RatingGap;
        float textRight = right;
        // Each Tag returns its width plus an 8 px gap, and textRight shrinks by that amount so the
        // next tag sits to the left of the previous one.
        if (CardGrades[slot].Length > 0)
            textRight -= Tag(c, CardGrades[slot], CardGradeColours[slot], true, textRight, titleY);

        bool grabbed = ClientInference.Grabbed(CardMove[slot]);
        // At most one status tag is shown, in this priority order: absent, down, grabbed, then a
        // move value of 9. The carry tag can be added on top of that.
        if (!present)
            textRight -= Tag(c, _ui.Text("player.absent"),
                Fade(UIKitColors.GameText, 0.65f), false, textRight, titleY);
        else if (CardDown[slot])
            textRight -= Tag(c, _ui.Text("player.down"), UIKitColors.Downed, true, textRight, titleY);
        else if (grabbed)
            textRight -= Tag(c, _ui.Text("player.grabbed"), UIKitColors.Grabbed, true, textRight, titleY);
        else if (CardMove[slot] == 9)
            textRight -= Tag(c, _ui.Text("player.terminal"), UIKitColors.MenuOver, false, textRight, titleY);
        if (CarryNames[slot].Length > 0)
            textRight -= Tag(c, _ui.Text("player.carry"), UIKitColors.MenuOver, false, textRight, titleY);

        c.Text(c.FitText(
                Names[slot], 20f, true, textRight - left), left, titleY, 20f,
            NameColour(slot, UIKitColors.MenuOver), HudAlign.Left, true);

        // Health is stored on a 0–127 scale, and negative values count as 0. Example: 64 gives
        // about 0.504, so the fill is half the bar. The fill Rect is centred at edge + fill/2, so
        // it grows from the left edge.
        float health = CardHealth[slot] < 0 ? 0f : CardHealth[slot] / 127f;
        Color healthColour = UIKitColors.Level(health);
        float barY = box.Top - 48f;
        float barWidth = right - edge - 56f;
        c.Rect(edge + barWidth / 2f, barY, barWidth, Cut, Fade(UIKitColors.GameText, 0.18f));
        if (health > 0f)
            c.Rect(edge + barWidth * health / 2f, barY, barWidth * health, Cut, healthColour);
        c.Text(PercentText(health), right, barY, TipPx,
            healthColour, HudAlign.Right, true);
        if (CardInfection[slot] > 0f)
            c.Rect(edge + barWidth * CardInfection[slot] / 2f, barY - 8f,
                barWidth * CardInfection[slot], 3f, UIKitColors.Infection);
        // StaminaPercent runs 0–100. Dividing by 200 gives the half-width for the centre, so at 50
        // the bar is half wide and centred a quarter of the way along.
        if (ReplayExtras.Gun(state, slot, out PlayerGun gun) && gun.StaminaPercent >= 0)
            c.Rect(edge + barWidth * gun.StaminaPercent / 200f, barY - 13f,
                barWidth * gun.StaminaPercent / 100f, 3f,
                Fade(UIKitColors.GameText, 0.7f));

        const float pad = 8f;
        float rowTop = box.Top - CardShort;
        // The grid has three columns and cells sized for two rows. Index i goes to column i % 3
        // and row i / 3, so i = 4 lands in column 1, row 1.
        float columnWidth = (right - edge - TipPx) / 3f;
        float cell = (rowTop - box.Bottom - Cut - pad) / 2f;
        for (int i = 0; open && i < BlockSlots.Length; i++)
        {
            float bx = edge + (i % 3) * (columnWidth + pad) + columnWidth / 2f;
            float by = rowTop - (i / 3) * (cell + pad) - cell / 2f;
            Block(c, Blocks[slot, i], BlockSlots[i] == CardHeld[slot], colour, bx, by, columnWidth, cell);
        }

        // The click is checked after drawing and only while hovered; it makes this slot the camera
        // target.
        if (hover && HudPointer.Click(hud, cx, cy, width, height))
            ReplayCamera.Select(slot);
    }

    /// <summary>
    /// A block with no name draws as a faint frame with the none label. Otherwise the name sits
    /// split px above centre and the count split px below, with split capped at 12 or a quarter of
    /// the height.
    /// </summary>
    static void Block(HudCanvas c, in CardBlock block, bool held, Color colour, float cx, float cy, float width, float height)
    {
        float left = cx - width / 2f + 8f;
        if (string.IsNullOrEmpty(block.Name))
        {
            c.Frame(cx, cy, width, height, 4f, Fade(ReplayPlate.Line, 0.2f));
            c.Text(_ui.Text("card.none"), left, cy, BlockPx,
                Fade(UIKitColors.GameText, 0.45f), HudAlign.Left, false);
            return;
        }

        if (held) c.Rect(cx, cy, width, height, Fade(colour, 0.3f));
        c.Frame(cx, cy, width, height, 4f, held ? UIKitColors.MenuOver : Fade(ReplayPlate.Line, 0.45f));
        float split = Math.Min(12f, height / 4f);
        c.Text(
            c.FitText(block.Name, BlockPx, held, width - TipPx),
            left, cy + split, BlockPx,
            held ? UIKitColors.MenuOver : UIKitColors.GameText, HudAlign.Left, held);
        if (block.Count.Length > 0)
            c.Text(block.Count, left, cy - split, TipPx,
                block.Share >= 0f ? UIKitColors.Level(block.Share) : held ? UIKitColors.MenuOver : UIKitColors.GameText,
                HudAlign.Left, true);
    }

    /// <summary>
    /// Draws a tag whose right edge is at right: either a solid fill with plate-coloured text, or
    /// an outline with coloured text. Returns the tag width plus 8 so callers can shift left.
    /// </summary>
    static float Tag(HudCanvas c, string text, Color colour, bool fill, float right, float y)
    {
        float tagWidth = c.TextWidth(text, BlockPx, true) + TipPx;
        if (fill) c.Rect(right - tagWidth / 2f, y, tagWidth, 24f, colour);
        else c.Frame(right - tagWidth / 2f, y, tagWidth, 24f, 4f, Fade(colour, 0.7f));
        c.Text(text, right - tagWidth / 2f, y, BlockPx,
            fill ? Plate(1f) : colour, HudAlign.Center, true);
        return tagWidth + 8f;
    }

    /// <summary>
    /// Button advances x leftward by the width it used, so the buttons run right to left: exit,
    /// view, then "?". The view and "?" toggles clear each other, so the menu and the key help are
    /// never both shown.
    /// </summary>
    static void Buttons(HudElement hud, HudCanvas c, float right, float y)
    {
        float x = right;
        if (c.Button(ref x, y, _ui.Text("screen.exit"), false, UIKitColors.Alert, true)) ReplayCamera.GameMenu();
        float wasRight = x;
        // The right edge of the view button is stored for positioning the menu.
        _menuRight = wasRight;
        if (c.Button(ref x, y, _ui.Text("screen.view"), _showMenu, Lit, true))
        {
            _showMenu = !_showMenu;
            _pinKeys = false;
        }
        // The view button's hover area excludes a Cut-wide strip. _overMore lets Menu ignore a
        // press on this button rather than closing on it.
        _overMore = HudPointer.Over(hud, (wasRight + x + Cut) / 2f, y, wasRight - x - Cut, HudCanvas.ButtonPx);
        wasRight = x;
        if (c.Button(ref x, y, "?", _pinKeys, Lit, true))
        {
            _pinKeys = !_pinKeys;
            _showMenu = false;
        }
        _overKeys = HudPointer.Over(hud, (wasRight + x + Cut) / 2f, y, wasRight - x - Cut, HudCanvas.ButtonPx);
    }

    static float MenuWidth(HudCanvas c, float room)
    {
        float longest = 0f;
        foreach (string key in MenuKeys)
            longest = Math.Max(longest, c.TextWidth(_ui.Text(key), RatingPad, true));
        // The width is the longest label plus MenuText and 24 px, raised to MenuMinWidth. room is
        // applied last, so it wins even when it is below the minimum.
        return Math.Min(Math.Max(MenuMinWidth, MenuText + longest + 24f), room);
    }

    /// <summary>
    /// The popup scope lasts until the method returns. The four rows toggle outlines, brightness,
    /// fog and hiding the UI; hiding also closes the menu.
    /// </summary>
    static void Menu(HudElement hud, HudCanvas c, float right, float top, float width)
    {
        float bottom = top - MenuHeight;
        float cx = right - width / 2f, cy = bottom + MenuHeight / 2f;
        using var popup = HudPointer.Popup(hud, cx, cy, width, MenuHeight);
        bool hover = HudPointer.Over(hud, cx, cy, width, MenuHeight);
        Chrome(c, new HudBox(right - width, bottom, right, top));

        const float rowY = 20f;
        // The first row is placed 8 px plus rowY below the top, and each MenuLine call lowers y by
        // MenuRow.
        float y = bottom + MenuHeight - 8f - rowY;

        if (MenuLine(hud, c, cx, width, ref y, 0, _outlines)) SetOutlines(!_outlines);
        if (MenuLine(hud, c, cx, width, ref y, 1, ReplayAssist.Bright)) ReplayAssist.Bright = !ReplayAssist.Bright;
        if (MenuLine(hud, c, cx, width, ref y, 2, ReplayAssist.Fog)) ReplayAssist.Fog = !ReplayAssist.Fog;
        if (MenuLine(hud, c, cx, width, ref y, 3, _hidden)) { _hidden = true; _showMenu = false; }

        // A press outside the menu closes it, unless the press is on the view button, which does
        // its own toggling.
        if (HudPointer.Pressed && !hover && !_overMore) _showMenu = false;
    }

    /// <summary>
    /// Draws one checkbox row, filled when on, with its label fitted after MenuText. Returns
    /// whether it was clicked and moves y down one row through the ref.
    /// </summary>
    static bool MenuLine(
        HudElement hud, HudCanvas c, float cx, float width, ref float y, int line, bool on)
    {
        bool hover = HudPointer.Hover(hud, cx, y, width - 12f, MenuRow);
        c.Pointed(cx, y, width - 12f, MenuRow - 2f, 6f, UIKitColors.MenuOver,
            hover, HudPointer.PressedOn(hud, cx, y, width - 12f, MenuRow));

        float left = cx - width / 2f;
        c.Frame(left + 24f, y, RatingPad, RatingPad, 8f, on ? UIKitColors.MenuOver : Fade(UIKitColors.GameText, PopRise));
        if (on) c.Rect(left + 24f, y, 9f, 9f, UIKitColors.MenuOver);
        c.Text(c.FitText(_ui.Text(MenuKeys[line]), RatingPad, on, width - MenuText - TipPx), left + MenuText, y, RatingPad,
            on ? UIKitColors.MenuOver : UIKitColors.GameText, HudAlign.Left, on);

        bool clicked = HudPointer.Click(hud, cx, y, width - 12f, MenuRow);
        y -= MenuRow;
        return clicked;
    }

    /// <summary>
    /// Clears the flag so that the next KeysHelp call passes the guide groups to KeyGuide.Set
    /// again.
    /// </summary>
    static void KeysHidden() => _keysShown = false;

    static KeyGuideRow KeyRow(string text, params string[] keys) => new(keys, _ui.Text(text));

    /// <summary>
    /// Registers the guide groups once until KeysHidden resets the flag, then on every call lays
    /// out and draws the guide in a box centred on the work area.
    /// </summary>
    static void KeysHelp(HudElement hud, HudCanvas c, HudBox work)
    {
        if (!_keysShown)
        {
            _keysShown = true;
            string distance = _ui.Text("keys.wheel");
            // The distance label is shared by the camera distance row and the fly speed row. Two
            // rows carry the keys.mark label with different key pairs, and the watch row shows the
            // range Watch[0]–Watch[3].
            KeyGuide.Set(new KeyGuideGroup[]
            {
                new(_ui.Text("keys.group.play"), new KeyGuideRow[]
                {
                    KeyRow("keys.play", KeyName(ReplayKeys.Play)),
                    KeyRow("keys.speed", KeyName(ReplayKeys.Faster), KeyName(ReplayKeys.Slower)),
                    KeyRow("keys.frame", KeyName(ReplayKeys.FrameBack), KeyName(ReplayKeys.FrameForward)),
                    KeyRow("keys.ends", KeyName(ReplayKeys.ToStart), KeyName(ReplayKeys.ToEnd)),
                    KeyRow("keys.skip", KeyName(ReplayKeys.Back), KeyName(ReplayKeys.Forward)),
                    KeyRow("keys.mark", KeyName(ReplayKeys.PreviousMark), KeyName(ReplayKeys.NextMark)),
                    KeyRow("keys.mark", KeyName(ReplayKeys.MarkBack), KeyName(ReplayKeys.MarkForward)),
                }),
                new(_ui.Text("keys.group.camera"), new KeyGuideRow[]
                {
                    KeyRow("keys.view", KeyName(ReplayKeys.CameraNext), KeyName(ReplayKeys.CameraNextKey)),
                    KeyRow("keys.free", KeyName(ReplayKeys.Free)),
                    KeyRow("keys.above", KeyName(ReplayKeys.Above)),
                    KeyRow("keys.reset", KeyName(ReplayKeys.Reset)),
                    KeyRow("keys.distance", distance),
                }),
                new(_ui.Text("keys.group.who"), new KeyGuideRow[]
                {
                    KeyRow("keys.next", KeyName(ReplayKeys.PlayerNext), KeyName(ReplayKeys.PlayerNextKey)),
                    KeyRow("keys.previous", KeyName(ReplayKeys.PlayerPrevious), KeyName(ReplayKeys.PlayerPreviousKey)),
                    KeyRow("keys.watch", KeyName(ReplayKeys.Watch[0]) + "–" + KeyName(ReplayKeys.Watch[3])),
                    KeyRow("keys.auto", KeyName(ReplayKeys.Auto)),
                    KeyRow("keys.enemy", KeyName(ReplayKeys.Enemy)),
                }),
                new(_ui.Text("keys.group.fly"), new KeyGuideRow[]
                {
                    KeyRow("keys.fly", _ui.Text("keys.movekeys")),
                    KeyRow("keys.updown", KeyName(ReplayKeys.Rise), KeyName(ReplayKeys.Sink)),
                    KeyRow("keys.fast", KeyName(ReplayKeys.Fast)),
                    KeyRow("keys.flyspeed", distance),
                }),
                new(_ui.Text("keys.group.film"), new KeyGuideRow[]
                {
                    KeyRow("keys.pathmark", KeyName(ReplayKeys.PathMark)),
                    KeyRow("keys.pathclear", KeyName(ReplayKeys.PathClear)),
                    KeyRow("keys.pathplay", KeyName(ReplayKeys.PathPlay)),
                }),
                new(_ui.Text("keys.group.screen"), new KeyGuideRow[]
                {
                    KeyRow("keys.mouse", "Ctrl"),
                    KeyRow("keys.scores", KeyName(ReplayKeys.Scores)),
                    KeyRow("keys.chat", KeyName(ReplayKeys.Chat)),
                    KeyRow("keys.hide", KeyName(ReplayKeys.HideUi)),
                    KeyRow("keys.keys", KeyName(ReplayKeys.Help)),
                    KeyRow("keys.close", KeyName(ReplayKeys.Close)),
                }),
            });
        }

        // Layout must run before Width and Height are read. The pad is taken off the available
        // space here and added back around the guide.
        const float pad = 56f;
        KeyGuide.Layout(c,
            work.Width - pad, work.Height - PanelTitle - pad);

        float width = KeyGuide.Width + pad;
        float height = KeyGuide.Height + PanelTitle + pad - RatingGap;
        float cx = (work.Left + work.Right) / 2f, cy = (work.Bottom + work.Top) / 2f;
        HudBox box = new(cx - width / 2f, cy - height / 2f, cx + width / 2f, cy + height / 2f);
        using var popup = HudPointer.Popup(hud, cx, cy, width, height);
        Chrome(c, box);
        PanelHead(c, box, _ui.Text("screen.keys"));
        KeyGuide.Draw(c, box.Left + ListLine, box.Top - PanelTitle - HudCanvas.BodyPx,
            UIKitColors.Accent, UIKitColors.GameText, UIKitColors.MenuOver,
            Fade(UIKitColors.GameText, 0.2f), Fade(UIKitColors.GameText, 0.7f));
    }

    /// <summary>
    /// Builds a time-ordered list panel that scrolls around the row for the current time, with one
    /// row per event and wrapped text. Returns the panel's right edge.
    /// </summary>
    static float ListPanel(
        HudElement hud, HudCanvas c, int list,
        string title, string empty, List<ListRow> rows, uint now, HudBox zone)
    {
        uint total = Replayer.Clock?.DurationMs ?? 0;
        // The time column is as wide as the clock text for the whole duration, so every row time
        // fits. Without a clock the duration counts as 0.
        float timeWidth = c.TextWidth(DurationClock.Of(total, ms => TimelineMath.Clock(ms)), TipPx, true) + 8f;
        float chrome = 44f + timeWidth + 12f;
        float maxWidth = Math.Min(zone.Width, ListMaxWidth);
        // The panel width is measured once per list and cached in ListWidths; later calls reuse it
        // even when rows change.
        if (ListWidths[list] <= 0f)
        {
            float longest = c.TextWidth(title, 20f, true);
            foreach (ListRow row in rows) longest = Math.Max(longest, c.TextWidth(row.Text, RatingPad, false));
            ListWidths[list] = longest + chrome;
        }
        // The width is clamped between min(ListMinWidth, maxWidth) and maxWidth, so the lower
        // bound never exceeds the upper.
        float panelWidth = Math.Clamp(ListWidths[list], Math.Min(ListMinWidth, maxWidth), maxWidth);
        float textWidth = panelWidth - chrome;
        float visibleHeight = Math.Min(zone.Height, ListMaxHeight) - PanelTitle - 12f;

        int current = 0;
        while (current < rows.Count && rows[current].TimeMs <= now) current++;
        // Anchors the view so the current row sits about mid-panel. Example: visibleHeight 300 and
        // ListLine 20 give 7, so current 10 gives anchor 3. A _scroll of −5 then clamps start to
        // 0.
        int anchor = current - (int)(visibleHeight / ListLine / 2f);
        int start = Math.Clamp(anchor + _scroll, 0, Math.Max(0, rows.Count - 1));

        float used = 0f;
        int drawn = 0;
        for (int i = start; i < rows.Count; i++)
        {
            float next = RowHeightOf(c, rows[i].Text, textWidth);
            // The drawn > 0 check guarantees at least one row, even when that row is taller than
            // the visible area.
            if (used + next > visibleHeight && drawn > 0) break;
            used += next;
            drawn++;
        }
        // If the rows reach the end of the list, earlier rows are pulled in while they fit, so the
        // bottom is not left empty.
        while (start > 0 && start + drawn >= rows.Count)
        {
            float above = RowHeightOf(c, rows[start - 1].Text, textWidth);
            if (used + above > visibleHeight) break;
            used += above;
            drawn++;
            start--;
        }

        // _scroll is re-derived from the clamped start, so wheel steps past either end do not pile
        // up. It is a single field shared by every list.
        _scroll = start - anchor;
        float height = PanelTitle + 12f + Math.Max(used, StatsLegend);
        HudBox panel = new(
            zone.Left, zone.Bottom, zone.Left + panelWidth, zone.Bottom + height);
        Chrome(c, panel);
        PanelHead(c, panel, title);
        // An empty list shows the empty message and returns before Scroll, so the wheel does
        // nothing on it.
        if (rows.Count == 0)
        {
            c.Text(c.FitText(empty, RatingPad, false, panelWidth - 32f),
                panel.Left + TipPx, panel.Top - PanelTitle - RatingPad,
                RatingPad, Fade(UIKitColors.GameText, 0.7f), HudAlign.Left, false);
            return panel.Right;
        }

        Scroll(hud, (panel.Left + panel.Right) / 2f, (panel.Bottom + panel.Top) / 2f,
            panelWidth, height);

        float y = panel.Top - PanelTitle;
        for (int i = start; i < start + drawn && i < rows.Count; i++)
        {
            ListRow row = rows[i];
            List<string> lines = Wrapped(c, row.Text, RatingPad, false, textWidth);
            // This must match RowHeightOf so the rows that were fitted are the same height as the
            // rows drawn.
            float rowHeight = Math.Max(1, lines.Count) * ListLine + 6f;
            float centre = y - rowHeight / 2f;
            bool hover = HudPointer.Hover(hud, panel.Left + panelWidth / 2f, centre, panelWidth - 12f, rowHeight);
            c.Pointed(panel.Left + panelWidth / 2f, centre, panelWidth - 12f, rowHeight - 2f, 6f, UIKitColors.MenuOver, hover,
                HudPointer.PressedOn(hud, panel.Left + panelWidth / 2f, centre, panelWidth - 12f, rowHeight));

            bool past = row.TimeMs <= now;
            // Marks the boundary between past and future rows with a line at the top of the first
            // future row, except when that row is the first one drawn.
            if (i == current && i > start)
                c.Rect(panel.Left + panelWidth / 2f, y, panelWidth - TipPx, 2f, UIKitColors.Accent);
            c.Rect(panel.Left + TipPx - 4f, centre, 4f, rowHeight - 8f,
                past ? row.Colour : Fade(row.Colour, 0.45f));
            Color ink = past ? UIKitColors.GameText : Fade(UIKitColors.GameText, 0.55f);

            float firstY = y - 3f - RatingGap;
            c.Text(row.Clock, panel.Left + TipPx + 12f + timeWidth - 8f, firstY,
                TipPx, Fade(ink, 0.85f), HudAlign.Right, true);
            for (int line = 0; line < lines.Count; line++)
                c.Text(lines[line], panel.Left + TipPx + 12f + timeWidth + 12f - 4f, firstY - line * ListLine,
                    RatingPad, ink, HudAlign.Left, false);

            if (HudPointer.Click(
                    hud, panel.Left + panelWidth / 2f, centre, panelWidth - 12f, rowHeight))
            {
                // List 2 holds highlights and its rows index into _highlights. Clicks on other
                // lists seek to the row's time.
                if (list == 2) PickHighlight(_highlights![row.Index]);
                else JumpToEvent(row.TimeMs);
            }
            y -= rowHeight;
        }

        HudTable.ScrollThumb(c, panel.Right - 6f, panel.Top - PanelTitle, visibleHeight,
            start, drawn, rows.Count, Fade(ReplayPlate.Line, 0.7f));
        return panel.Right;
    }

    /// <summary>
    /// Must stay the same formula as the height used when drawing rows: the wrapped line count (at
    /// least 1) times ListLine, plus 6.
    /// </summary>
    static float RowHeightOf(HudCanvas c, string text, float width)
    {
        int lines = Wrapped(c, text, RatingPad, false, width).Count;
        return Math.Max(1, lines) * ListLine + 6f;
    }

    /// <summary>
    /// Acts only while the UI has input and the pointer is over the panel. It sets _overPanel, and
    /// each wheel event moves _scroll one row by sign, so scrolling up shows earlier rows.
    /// </summary>
    static void Scroll(HudElement hud, float cx, float cy, float width, float height)
    {
        if (!ReplayCamera.Ui || !HudPointer.Over(hud, cx, cy, width, height)) return;
        _overPanel = true;
        float wheel = Input.mouseScrollDelta.y;
        if (wheel != 0f) _scroll -= Math.Sign(wheel);
    }
}
