/*
 * Draws the replay's overlay pieces (chat popups, game log lines, scan bars and notices) and the
 * stats panel, and fills the tables that panel pages through. BuildPages clears and refills the
 * weapon, enemy, resource and level tables and the TeamExtra rows from the analysis report.
 * BuildTeamTable then reads TeamExtra and _stats into the team table and calls BuildCompare, so it
 * has to run after BuildPages or its extra rows are skipped. Stats picks the table from _page,
 * lays it out, draws it, and consumes the pending _scroll. PageButtons is what changes _page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using ForgeCore;
using ForgeUI;
using UnityEngine;

namespace ForgeReplay;

// The in-match replay UI built on ForgeUI: timeline, notices, history, stats.
internal static partial class ReplayScreen
{
    // the wielded codes of a placed sentry and of a mine
    private const int SentryWielded = -3;
    private const int MineWielded = -2;

    /// <summary>
    /// These colours are worked out from the kit colours on every read rather than stored.
    /// </summary>
    private static Color Dim => Fade(UIKitColors.GameText, 0.85f);
    private static Color Head => Fade(UIKitColors.GameText, 0.8f);
    private static Color Group => UIKitColors.Accent;

    // The chat lines still up, stacked upward from the bottom, newest first;
    // each fades out over the last fifth of its time.
    private static void Popups(HudCanvas c, Analysis analysis, uint now,
        float left, float bottom, float room)
    {
        var chat = analysis.Chat;
        // The walk starts just before the index NextChat returns for now + 1 and steps back, so
        // the newest line is drawn first at the bottom.
        var first = ReplayFeed.NextChat(chat, now + 1);
        var y = bottom;
        for (var i = first - 1; i >= 0; i--)
        {
            // Caps the stack at ChatLines entries however many are still young enough.
            if (i < first - ChatLines) break;
            var line = chat[i];
            // This is a break, not a skip, so the first line found older than ChatMs ends the walk
            // and older lines are never looked at.
            if (now - line.TimeMs > ChatMs) break;
            var progress = (float)(now - line.TimeMs) / ChatMs;
            // Full opacity until 80% of the time has gone, then a linear fade: at progress 0.9 the
            // alpha is 0.1 / 0.2 = 0.5, and at 1.0 it is 0.
            var alpha = progress > 0.8f ? (1 - progress) / 0.2f : 1f;
            // Only slots 0 to 3 are players; any other slot uses label entry 4, the name "?" and
            // the plain text colour.
            var said = line.Slot is >= 0 and < 4;
            var label = ChatLabels[said ? line.Slot : 4].Of(said ? Names[line.Slot] : "?",
                name => $"{name}:");

            var labelWidth = c.TextWidth(label, RatingPad, true);
            // The wrap width is what remains after the label and margin, but never less than
            // RatingWideMin, so a narrow room still gives readable lines.
            var lines = Wrapped(c, line.Text, RatingPad, false,
                Math.Max(RatingWideMin, room - labelWidth - StatsLegend));
            var width = 0f;
            foreach (var wrapped in lines)
                width = Math.Max(width, c.TextWidth(wrapped, RatingPad, false));
            var plateWidth = labelWidth + width + StatsLegend + 6;
            // A text that wraps to nothing still gets one line's height, so the plate never
            // collapses.
            var height = Math.Max(1, lines.Count) * ListLine + 8;

            // Positions are passed as centres here, which is why half the width and height are
            // added to the bottom-left corner.
            c.Plate(left + plateWidth / 2, y + height / 2, plateWidth,
                height, 8, Plate(alpha));
            c.Rect(left + 3, y + height / 2, 4, height - 10,
                Fade(said ? SlotColour(line.Slot) : UIKitColors.GameText, alpha));
            // The first text row sits just under the plate's top, and later wrapped rows step down
            // by ListLine.
            var lineY = y + height - 4 - RatingGap;
            c.Text(label, left + 12, lineY, RatingPad,
                Fade(said ? NameColour(line.Slot, SlotColour(line.Slot)) : UIKitColors.GameText, alpha),
                HudAlign.Start, true);
            for (var wrappedLine = 0; wrappedLine < lines.Count; wrappedLine++)
                c.Text(lines[wrappedLine], left + 12 + labelWidth + 12,
                    lineY - wrappedLine * ListLine, RatingPad,
                    Fade(UIKitColors.MenuOver, alpha), HudAlign.Start);
            // Moving y up by the plate plus a 6 gap stacks the next, older line above this one.
            y += height + 6;
        }
    }

    // The game's log lines of the last six seconds, centred and stacked
    // downward from the top. Returns the top the next line sits under.
    private static float GameLog(HudCanvas c, Analysis analysis, uint now, float centre,
        float top, float room)
    {
        var lines = analysis.GameLines;
        var width = Math.Min(room, 960) - 24;
        // end counts the lines at or before now, so lines with later times are never shown.
        var end = 0;
        while (end < lines.Count && lines[end].TimeMs <= now) end++;
        // the lines that stay up: the recent ones, about eight rows at most
        var start = end;
        var rows = 0;
        // Walks back from the newest line while lines are within GameLineMs, adding up their
        // wrapped rows. The newest line is always kept, because start < end is false on the first
        // pass. For example, with rows of 3, 4 and 3 from newest back, the totals are 3 and 7
        // (both kept), then 10 > 8 breaks, so two lines show.
        while (start > 0 && now - lines[start - 1].TimeMs <= GameLineMs)
        {
            rows += Math.Max(1, Wrapped(c, lines[start - 1].Text, 17, false, width).Count);
            if (rows > 8 && start < end) break;
            start--;
        }
        var y = top;
        for (var i = start; i < end; i++)
        {
            var line = lines[i];
            var wrapped = Wrapped(c, line.Text, 17, false, width);
            // Same fade as the chat lines: opaque until 80% of GameLineMs, then linear to zero.
            var progress = (float)(now - line.TimeMs) / GameLineMs;
            var alpha = progress > 0.8f ? (1 - progress) / 0.2f : 1f;
            var widest = 0f;
            foreach (var text in wrapped) widest = Math.Max(widest, c.TextWidth(text, 17, false));
            var height = wrapped.Count * ListLine + 8;
            // Each plate hangs below y (its centre is half a height lower), so this stack grows
            // downward, unlike the chat stack.
            c.Plate(centre, y - height / 2, widest + 24, height, 6, Plate(alpha));
            var lineY = y - 4 - RatingGap;
            foreach (var text in wrapped)
            {
                c.Text(text, centre, lineY, 17, Fade(UIKitColors.MenuOver, alpha),
                    HudAlign.Center);
                lineY -= ListLine;
            }
            // y ends under the last plate plus a 6 gap, which is what the caller gets back.
            y -= height + 6;
        }
        return y;
    }

    // The scans in progress as bars, stacked downward from the top. Returns
    // the top the next line sits under.
    private static float ScanBars(HudCanvas c, WorldState state, float centre, float top,
        float room)
    {
        // the bars keep one width, narrowed only by the room
        var width = Math.Min(room, 460);
        var y = top;
        var bars = 0;
        foreach (var (key, progress) in state.Objects)
        {
            if (key.Kind != EventKind.Scan) continue;
            // The payload's first value is read and dropped; the second is the state code and the
            // third packs the display values.
            var reader = new PayloadReader(progress);
            reader.U();
            var code = reader.U();
            var bits = reader.U();
            // The low byte is the percent, bits 8 to 11 are counted as set bits, and bits 12 to 15
            // are passed as a number. For example, 0x3532 gives percent 50, a popcount of 2 (from
            // 0x5) and 3.
            var percent = (int)(bits & 0xFF);
            // A scan is drawn only with code 3, or with code 2 once its percent is above zero.
            if (code != 3 && (code != 2 || percent <= 0)) continue;
            // The post-increment means the first qualifying scan beyond ScanBarsShown is the one
            // that stops the loop.
            if (bars++ == ScanBarsShown) break; // at most three
            // Texts are cached under the whole bits value, so each distinct percent and count
            // combination is formatted only once.
            if (!ScanTexts.TryGetValue(bits, out var text))
                ScanTexts[bits] = text = _ui.Text("scan.progress", percent, BitOperations.PopCount((bits >> 8) & 0xF), (bits >> 12) & 0xF);
            // The 58-tall plate is centred 29 below y, so it spans exactly y down to y - 58; the
            // 64 step later leaves a 6 gap.
            var barY = y - 29;
            c.Plate(centre, barY, width, 58, Cut, Plate(1f));
            c.Text(c.FitText(text, 17, true, width - 24), centre, barY + Cut, 17,
                code == 3 ? UIKitColors.MenuOver : UIKitColors.GameText, HudAlign.Center, true);
            // the progress bar under the text: the track recedes and the
            // amount glows
            var track = width - 24;
            // The clamp keeps a percent over 100, or a negative one, from drawing outside the
            // track.
            var fraction = Math.Clamp(percent / 100f, 0f, 1f);
            c.Rect(centre, barY - RatingGap, track, 8, Fade(UIKitColors.GameText, 0.18f));
            if (fraction > 0)
                c.Rect(centre - track / 2 + track * fraction / 2, barY - RatingGap, track * fraction,
                    8, code == 3 ? UIKitColors.MenuOver : UIKitColors.GameText);
            y -= 64;
        }
        return y;
    }

    // The popup queue's notices, stacked under the bars.
    private static void Toasts(HudCanvas c, float centre, float top, float room)
    {
        var time = Frame.UnscaledTime;
        // Tick runs with the same time that Alpha then reads, once per draw before the notices are
        // indexed.
        Notices.Tick(time);
        var y = top;
        for (var i = 0; i < Notices.Count; i++)
        {
            var alpha = Notices.Alpha(i, time);
            // A notice that has faded out takes no space, so the ones below move up.
            if (alpha <= 0) continue;
            var tone = Notices.Tone(i) == NoticeTone.Warning
                ? UIKitColors.Warn
                : UIKitColors.MenuOver;
            var lines = Wrapped(c, Notices.Text(i), 17, false,
                Math.Min(room, ListMaxHeight) - ListLine);
            var width = 0f;
            foreach (var line in lines) width = Math.Max(width, c.TextWidth(line, 17, false));
            var height = lines.Count * ListLine + 8;
            c.Plate(centre, y - height / 2, width + ListLine, height, 6, Plate(alpha));
            // The tone stripe sits 11 left of the centred text's left edge, inside the plate's
            // ListLine padding.
            c.Rect(centre - width / 2 - 11, y - height / 2, 4, height - 8,
                Fade(tone, alpha));
            var lineY = y - 4 - RatingGap;
            foreach (var line in lines)
            {
                c.Text(line, centre, lineY, 17, Fade(tone, alpha), HudAlign.Center);
                lineY -= ListLine;
            }
            y -= height + 6;
        }
    }

    // the table for the visible page
    private static HudTable StatsTable => _page switch
    {
        StatsPage.Team => TeamTable,
        StatsPage.Weapons => WeaponTable,
        StatsPage.Enemies => EnemyTable,
        StatsPage.Resources => ResourceTable,
        StatsPage.Rating => CompareTable,
        _ => LevelTable
    };

    // The panel's full height on the visible page: the head, the body, the
    // legend.
    private static float StatsWanted() =>
        PanelTitle + (_page == StatsPage.Rating ? _ratingBody : StatsTable.FullHeight) + StatsLegend;

    // The stats panel: its head with the page buttons, the visible page's
    // table or rating, and the legend. Returns the panel's right edge.
    private static float Stats(HudElement hud, HudCanvas c, HudCanvas over, HudBox zone,
        bool middle)
    {
        // Any page not named in StatsTable, including the level page, falls back to LevelTable.
        var table = StatsTable;
        var title = _ui.Text("screen.stats");
        // the head's wanted width: the title, the info button and every page
        // button
        var pageRow = 0f;
        // Each page button counts its own width plus a Cut gap.
        foreach (var key in PageKeys) pageRow += c.ButtonWidth(_ui.Text(key)) + Cut;
        // Room for the info button is reserved only when there are how-to-read texts to show.
        var wanted = c.TextWidth(title, 20, true) + RatingPad + (HowTexts.Count > 0 ? MenuRow : 0) +
                     ListLine + pageRow + 12;
        var rating = _page == StatsPage.Rating;
        RatingBox box = default;
        if (rating)
        {
            // The rating body is laid out in the zone minus the head and legend. Its height is
            // stored so that StatsWanted can report it later without laying out again.
            box = RatingLayout(c, zone.Width, zone.Height - PanelTitle - StatsLegend, wanted);
            _ratingBody = box.Height;
        }
        else table.Layout(c, zone.Width, zone.Height - PanelTitle - StatsLegend, wanted);
        // _statsWidth only ever grows, so switching to a narrower page keeps the panel at its
        // widest width so far instead of jumping.
        var width = _statsWidth = Math.Max(_statsWidth, rating ? box.Width : table.Width);
        var height = PanelTitle + (rating ? box.Height : table.Height) + StatsLegend;
        // When middle is set the panel is centred in the zone; otherwise it sits at the zone's
        // bottom-left corner.
        var left = middle ? (zone.Left + zone.Right - width) / 2 : zone.Left;
        var bottom = middle ? (zone.Bottom + zone.Top - height) / 2 : zone.Bottom;
        // the panel's own box
        var shown = new HudBox(left, bottom, left + width, bottom + height);
        var centerX = left + width / 2;
        var centerY = bottom + height / 2;
        // The pointer popup scope exists only for the centred panel and ends when the method
        // returns.
        using var popup = middle ? HudPointer.Popup(hud, centerX, centerY, width, height)
            : default(PopupScope);
        Chrome(c, shown);
        PanelHead(c, shown, title);
        // the "i": hovering it opens the how-to-read list on the overlay canvas
        var barTop = shown.Top - 25; // the head's button row
        // The info button sits just right of the title, at the same offset that the wanted width
        // reserved.
        var infoX = left + RatingPad + c.TextWidth(title, 20, true) + RatingGap + 13;
        // The hover state is read once, so the button's colour and the overlay below agree within
        // one draw.
        var hovered = HowTexts.Count > 0 && HudPointer.Over(hud, infoX, barTop, 26, 26);
        if (HowTexts.Count > 0)
        {
            c.Frame(infoX, barTop, 26, 26, 13, hovered ? UIKitColors.MenuOver : Fade(UIKitColors.GameText, 0.8f));
            c.Text("i", infoX, barTop, TipPx, hovered ? UIKitColors.MenuOver : UIKitColors.GameText, HudAlign.Center, true);
        }
        // The page buttons are laid out from 12 inside the right edge toward the left.
        PageButtons(c, left + width - 12, barTop);

        // a wheel over the stats panel scrolls its table; the rating page
        // drops it
        Scroll(hud, centerX, centerY, width, height);
        if (rating)
        {
            // A pending scroll is dropped on the rating page, so it cannot suddenly apply when a
            // table page opens next.
            _scroll = 0;
            RatingBody(hud, c, left, shown.Top - PanelTitle, box);
        }
        else
        {
            // A pending wheel amount is handed to the table once and then cleared, so it moves the
            // table only one time.
            if (_scroll != 0)
            {
                table.Scroll(_scroll);
                _scroll = 0;
            }
            table.Draw(c, left, shown.Top - PanelTitle);
        }
        // the legend along the bottom, fitted to the panel
        c.Text(c.FitText(rating ? _ratingLegend : _ui.Text("stats.legend"), BlockPx, false, width - MenuRow),
            left + RatingPad, bottom + RatingPad, BlockPx,
            Fade(UIKitColors.GameText, 0.7f), HudAlign.Start);
        if (hovered)
        {
            // the overlay canvas draws above the panel and its popups
            How(over, left + 8, barTop - RatingPad, zone.Width);
        }
        return shown.Right;
    }

    // The how-to-read list: a panel hanging from the given corner, its lines
    // wrapped to the room.
    private static void How(HudCanvas c, float left, float top, float room)
    {
        // at most 760 wide
        var width = 0f;
        var lines = 0;
        // Two passes wrap the same texts at the same width: the first measures the widest line and
        // counts rows, the second draws. Both must wrap alike for the height to fit the text.
        foreach (var text in HowTexts)
        foreach (var wrapped in Wrapped(c, text, 17, false, Math.Min(room, 760) - 36))
        {
            width = Math.Max(width, c.TextWidth(wrapped, 17, false));
            lines++;
        }
        var panelWidth = width + 36;
        // For example, 5 wrapped rows give 5 * ListLine + 20 of height.
        var panelHeight = lines * ListLine + 20;
        // The box's top is the given top, so the panel hangs down from the point under the info
        // button.
        Chrome(c, new HudBox(left, top - panelHeight, left + panelWidth, top));
        var lineY = top - Cut - RatingGap;
        foreach (var text in HowTexts)
        foreach (var wrapped in Wrapped(c, text, 17, false, Math.Min(room, 760) - 36))
        {
            c.Text(wrapped, left + RatingPad, lineY, 17, UIKitColors.GameText, HudAlign.Start);
            lineY -= ListLine;
        }
    }

    // quality's colour: estimates in the warning colour, exact values bright,
    // the rest dimmed
    private static Color StatColour(StatQuality quality) => quality switch
    {
        StatQuality.Estimate => UIKitColors.Warn,
        StatQuality.Exact => UIKitColors.MenuOver,
        _ => Fade(UIKitColors.GameText, 0.55f)
    };

    // a stats cell as the shared table draws it: colour by quality, emphasised
    // when the quality is exact
    private static TableCell StatTableCell(StatCell cell)
        => new(cell.Text, StatColour(cell.Quality), cell.Quality == StatQuality.Exact);

    // A stats cell: an exact value as given, an estimate wrapped in the
    // estimate text.
    private static StatCell Exact(string text) => new(text, StatQuality.Exact);
    /// <summary>
    /// The estimate text template wraps the value, so an estimate reads differently from an exact
    /// value, not just in colour.
    /// </summary>
    private static StatCell Guess(string text) => new(_ui.Text("estimate", text), StatQuality.Estimate);

    // a whole-unit reading, rounded: deaths, kills, words
    private static string Whole(float value) =>
        ((int)MathF.Round(value)).ToString(CultureInfo.InvariantCulture);

    // a length of time in seconds, one decimal: how long things took
    private static string Seconds(float ms) =>
        (ms / 1000).ToString("0.0", CultureInfo.InvariantCulture) + " s";

    /// <summary>
    /// Zero is certain, so it is exact; any other count is shown as an estimate, for example 3 as
    /// the estimate of "3".
    /// </summary>
    private static StatCell GuessCount(int count) =>
        count == 0 ? Exact("0") : Guess(count.ToString(CultureInfo.InvariantCulture));

    private static void BuildPages(Analysis analysis)
    {
        // Every page table is emptied and its First reset to 0 before refilling, so a new analysis
        // starts each page from a clean state.
        TeamExtra.Clear();
        foreach (var table in new[] { WeaponTable, EnemyTable, ResourceTable, LevelTable, TeamTable })
        {
            table.Clear();
            table.First = 0;
        }
        var report = analysis.Report;
        // Without a report, the pages stay empty after the clearing above.
        if (report == null) return;
        var full = FullHealth();
        // slots keeps the slots ever held, in order 0 to 3; the resource columns follow this
        // order.
        var slots = Enumerable.Range(0, 4).Where(s => EverHeld[s]).ToList();

        // a cell for every slot, none where the slot was never held
        StatCell[] PerSlot(System.Func<int, StatCell> cell)
        {
            // The array is always four long and indexed by slot number, not by column, which is
            // why BuildTeamTable looks cells up through slots[i].
            var cells = new StatCell[4];
            for (var slot = 0; slot < 4; slot++)
                cells[slot] = EverHeld[slot] ? cell(slot) : None;
            return cells;
        }

        // an extra's row: its label and cell for every slot the recorder held
        void Extra(string key, System.Func<int, StatCell> cell) =>
            TeamExtra[key] = new ReplayScreen.PageRow { Label = _ui.Text(key), Cells = PerSlot(cell) };
        Extra("stats.friendgave", slot =>
        {
            // A non-negative count wins. Otherwise a positive amount is used, so (-1, 12.6) shows
            // an exact 13; otherwise the cell is None.
            var (count, amount) = report.GivenWithAmount(slot);
            // a count per starter, or an amount for the recorder's side
            return count >= 0 ? Exact(Whole(count))
                : amount > 0 ? Exact(Whole(amount)) : None;
        });
        Extra("stats.friendtook", slot =>
        {
            var (count, amount) = report.TakenWithAmount(slot);
            // a count per taker, or an amount for the recorder's side
            return count >= 0 ? Exact(Whole(count))
                : amount > 0 ? Exact(Whole(amount)) : None;
        });
        Extra("stats.downtime", slot =>
        {
            // Both times known gives their sum. Both unknown falls back to the episode count as an
            // estimate. If only one is known, that one is shown: down 4000 with up -1 gives 4000
            // ms, shown as "4.0 s".
            var (episodes, down, up) = report.DownTalliesOf(slot);
            return episodes <= 0 ? None
                : down >= 0 && up >= 0 ? Exact(Seconds(down + up))
                : down < 0 && up < 0 ? GuessCount(episodes)
                : Exact(Seconds(Math.Max(0, down) + Math.Max(0, up)));
        });
        Extra("stats.rescuetime", slot =>
        {
            // Crouch time is exact, revive time is only an estimate, and with neither the episode
            // count stands in.
            var (episodes, reviveMs, crouchMs) = report.RescueTalliesOf(slot);
            return episodes <= 0 ? None
                : crouchMs >= 0 ? Exact(Seconds(crouchMs))
                : reviveMs >= 0 ? Guess(Seconds(reviveMs))
                : GuessCount(episodes);
        });
        Extra("stats.downcause", slot =>
        {
            var dev = report.Devastation(slot);
            // Five counts joined by slashes in a fixed order: friendly fire, self-inflicted,
            // hazard, edge, enemy.
            return Exact($"{dev.FriendlyFire}/{dev.SelfInflicted}/{dev.Hazard}/{dev.Edge}/{dev.Enemy}");
        });

        WeaponTable.SetColumns([_ui.Text("wp.player"), _ui.Text("wp.weapon"), _ui.Text("wp.shots"), _ui.Text("wp.hits"), _ui.Text("wp.weak"), _ui.Text("wp.damage"), _ui.Text("wp.kills"), _ui.Text("wp.aim")], Head);
        // Column 1 is the weapon name, left-aligned; the other columns keep the table's default
        // alignment.
        WeaponTable.SetAlign(1, HudAlign.Start);
        // first makes the player's name appear only on the first row of each slot's block of
        // weapons.
        bool first;
        foreach (var slot in slots)
        {
            first = true;
            foreach (var stat in report.WeaponsOfSlot(slot))
            {
                // A weapon that never fired, dealt no damage and killed nothing gets no row.
                if (stat.Shots == 0 && stat.Damage <= 0 && stat.Kills == 0) continue;
                var sentry = stat.Wielded == SentryWielded;
                var mine = stat.Wielded == MineWielded;
                // There is no hit ratio for sentries, mines, any negative wielded code or zero
                // shots. It is exact only for the recorder's slot. For example, 12 hits from 40
                // shots give "12/40  30%".
                var hits = sentry || mine || stat.Wielded < 0 || stat.Shots <= 0
                    ? None
                    : Cell(slot == analysis.RecorderSlot, $"{stat.Hits}/{stat.Shots}  {100f * stat.Hits / stat.Shots:0}%");
                WeaponTable.AddRow(
                    new TableCell(first ? Name(slot, uint.MaxValue) : "", SlotColour(slot), true),
                    new TableCell(WeaponName(analysis, slot, stat.Wielded), UIKitColors.GameText),
                    StatTableCell(stat.Shots == 0 ? None : Exact(stat.Shots.ToString(CultureInfo.InvariantCulture))),
                    StatTableCell(hits),
                    StatTableCell(sentry || mine || !analysis.HitsKnown(slot) ? None
                        : Exact(stat.Weak.ToString(CultureInfo.InvariantCulture))),
                    StatTableCell(!analysis.DamageKnown(slot) ? None
                        : Cell(!stat.Estimated, Whole(stat.Damage))),
                    StatTableCell(!analysis.KillsKnown(slot) ? None
                        : Cell(!stat.Estimated, stat.Kills.ToString(CultureInfo.InvariantCulture))),
                    StatTableCell(stat.AimKnown && stat.Shots > 0
                        ? Exact($"{100f * stat.AimedShots / stat.Shots:0}%")
                        : None));
                first = false;
            }
        }

        EnemyTable.SetColumns([
            _ui.Text("en.enemy"), _ui.Text("en.appeared"), _ui.Text("en.killed"), _ui.Text("en.escaped"), _ui.Text("en.time"), _ui.Text("en.distance"), _ui.Text("en.waste")], Head);
        foreach (var type in report.EnemyTypes(EnemyName))
        {
            // exact only when the analysis is
            var verified = analysis.Exact;
            EnemyTable.AddRow(
                new TableCell(EnemyName(type.DataId), UIKitColors.GameText),
                StatTableCell(Exact(type.Appeared.ToString(CultureInfo.InvariantCulture))),
                StatTableCell(Exact(type.Killed.ToString(CultureInfo.InvariantCulture))),
                StatTableCell(Exact(type.Escaped.ToString(CultureInfo.InvariantCulture))),
                StatTableCell(type.TtkCount == 0 ? None
                    : Cell(verified, Seconds(type.MeanTtkSeconds * 1000))),
                StatTableCell(type.DistCount == 0 ? None
                    : Cell(verified, type.MeanDistance.ToString("0.0", CultureInfo.InvariantCulture) + " m")),
                StatTableCell(verified ? Exact(Whole(type.Overkill)) : None));
        }

        // the resource page: one column per held slot, rows in groups
        var headers = new string[slots.Count + 1];
        // The first column has an empty header because it holds the row labels.
        headers[0] = "";
        for (var i = 0; i < slots.Count; i++) headers[i + 1] = Name(slots[i], uint.MaxValue);
        ResourceTable.SetColumns(headers, Head);
        for (var i = 0; i < slots.Count; i++) ResourceTable.SetHead(i + 1, NameColour(slots[i], UIKitColors.MenuOver), SlotColour(slots[i]));

        ResourceTable.AddSection(_ui.Text("res.group.ammo"), Group);
        Source("res.ammoused", slot => report.Resources.OfSlot(slot).AmmoUsed);
        Source("res.ammogained", slot => report.Resources.OfSlot(slot).NetGiven);
        ResourceTable.AddSection(_ui.Text("res.group.supplies"), Group);
        Source("res.gave", slot => report.Resources.OfSlot(slot).GivenAway);
        Source("res.got", slot => report.Resources.OfSlot(slot).TakenFromP);
        ResourceTable.AddSection(_ui.Text("res.group.found"), Group);
        Source("res.ammopickups", slot => report.Resources.OfSlot(slot).AmmoPickedUp);
        Source("res.packpickups", slot => report.Resources.OfSlot(slot).PackPickupsReceived);
        Source("res.boxes", slot => report.Resources.OfSlot(slot).ContainerAmmoTaken);
        ResourceTable.AddSection(_ui.Text("res.group.effect"), Group);
        Source("res.healed", slot => report.Resources.OfSlot(slot).HealingReceived);
        Source("res.ammorestored", slot => report.Resources.OfSlot(slot).MaxAmmoAdded);
        // This row is a net value, cleansed minus spread, so 5 cleansed and 2 spread show 3 and it
        // can go below zero.
        Source("res.infection", slot => report.Resources.OfSlot(slot).InfectionCleansed - report.Resources.OfSlot(slot).InfectionSpread);
        ResourceTable.AddSection(_ui.Text("res.group.tools"), Group);
        Source("res.sentries", slot => report.Resources.OfSlot(slot).SentriesPlaced);
        Source("res.sentrydamage", slot => report.Resources.OfSlot(slot).SentryDamageDealt);
        Source("res.sentrykills", slot => report.Resources.OfSlot(slot).SentryKills);
        // whether more foam was launched than the record counts as fired
        var foamUnplaced = analysis.FoamLaunches.Count > report.FoamFired.Sum();
        Source("res.foam", slot => report.Resources.OfSlot(slot).Foam);

        // the level page: facts of the map and the match, not anyone's work
        LevelTable.HeadHeight = 0;
        LevelTable.SetColumns([""], Head);
        var text0 = UIKitColors.GameText;
        // one group of lines per kind of event
        var peaks = new List<(string Line, Color Colour)>();
        // A tension line is added only when the report finds a danger peak; otherwise the group
        // gets an empty list.
        if (report.Danger(out var moment, out var peak))
            peaks.Add((_ui.Text("lv.tension", peak, TimelineMath.Clock(moment)), UIKitColors.Warn));
        Popup("lv.group.tension", peaks);
        // The duration is in whole seconds from the millisecond span: 60000 to 150500 is 90.5,
        // which rounds to 90. A wave that did not end gets the end-guess note after its text.
        Popup("lv.group.waves", report.Waves.Select(w => (_ui.Text("lv.wave",
            TimelineMath.Clock(w.StartMs), Whole((w.EndMs - w.StartMs) / 1000f),
            w.Spawned, w.Killed) + (w.Ended ? "" : " " + _ui.Text("lv.endguess")), UIKitColors.Alert)));
        Popup("lv.group.scans", report.Scans.Select((s) =>
            (_ui.Text("lv.scan", TimelineMath.Clock(s.StartMs), Whole((s.EndMs - s.StartMs) / 1000f),
                s.MaxPercent, BitOperations.PopCount(s.PlayersInside), s.Completions), UIKitColors.Warn)));
        Popup("lv.group.terminals", report.TerminalSpans.Select(t =>
            (_ui.Text("lv.terminal", t.Item,
                t.Uses, Seconds(t.SecondsHeld * 1000)), UIKitColors.Warn)));
        // Zones are listed by first appearance. The other zone is named only if the report holds
        // it as a key; otherwise the whole-map word is used.
        Popup("lv.group.zones", report.Zones.Values.OrderBy(z => z.FirstMs)
            .Select(z => (_ui.Text("lv.zone", z.Name, z.Enemies, Whole(z.Damage),
                report.Zones.ContainsKey(z.Other!.Value)
                    ? ZoneName(z.Other.Value)
                    : WholeMap), Dim)));
        // Leaving and voice changes are always listed. Joins are listed only after the first 5000
        // ms, which leaves out players present at the start.
        Popup("lv.group.session", report.Session.Where(l => l.Kind is SessionKind.Left or SessionKind.VoiceOn or SessionKind.VoiceOff
            || (l.Kind == SessionKind.Joined && l.TimeMs > 5000)).Select(l =>
            (_ui.Text("lv.session",
                Names[l.Slot], TimelineMath.Clock(l.TimeMs), l.Kind switch
                {
                    SessionKind.Joined => _ui.Text("session.joined"),
                    SessionKind.Left => _ui.Text("session.left"),
                    SessionKind.VoiceOn => _ui.Text("session.unmuted"),
                    _ => _ui.Text("session.muted")
                }), UIKitColors.GameText)));
    }

    // the team page from the precomputed stats and the extra rows
    private static void BuildTeamTable()
    {
        // This uses the same held-slot filter as BuildPages, so the team columns line up with the
        // PerSlot cells read through slots[i].
        var slots = Enumerable.Range(0, 4).Where(s => EverHeld[s]).ToList();
        void Live(StatRow row)
        {
            var cells = new TableCell[slots.Count + 1];
            // The row title is taken from RowTitles by the enum's value, so RowTitles has to
            // follow StatRow's order.
            cells[0] = new TableCell(RowTitles[(int)row], Dim);
            for (var i = 0; i < slots.Count; i++)
                cells[i + 1] = StatTableCell(_stats[(int)row, slots[i]]);
            TeamTable.AddRow(cells);
        }

        void Run(string key)
        {
            // An extra BuildPages did not make (for example, when there was no report) adds no row
            // at all.
            if (!TeamExtra.TryGetValue(key, out var extra)) return;
            var cells = new TableCell[slots.Count + 1];
            cells[0] = new TableCell(extra.Label, Dim);
            for (var i = 0; i < slots.Count; i++)
                cells[i + 1] = StatTableCell(extra.Cells[slots[i]]);
            TeamTable.AddRow(cells);
        }

        void Most(string title, string[] values)
        {
            var cells = new TableCell[slots.Count + 1];
            cells[0] = new TableCell(title, Dim);
            for (var i = 0; i < slots.Count; i++)
                cells[i + 1] = values[slots[i]].Length == 0 ? StatTableCell(None)
                    : new TableCell(values[slots[i]], UIKitColors.GameText);
            TeamTable.AddRow(cells);
        }

        var headers = new string[slots.Count + 1];
        headers[0] = "";
        for (var i = 0; i < slots.Count; i++) headers[i + 1] = Names[slots[i]];
        // The table is cleared here as well, since this can run on its own without BuildPages.
        TeamTable.Clear();
        TeamTable.SetColumns(headers, Head);
        for (var i = 0; i < slots.Count; i++)
            TeamTable.SetHead(i + 1, NameColour(slots[i], UIKitColors.MenuOver), SlotColour(slots[i]));

        TeamTable.AddSection(_ui.Text("stats.group.combat"), Group);
        Live(StatRow.Kills);
        Live(StatRow.Damage);
        Live(StatRow.Hits);
        Live(StatRow.WeakSpots);
        Live(StatRow.Backstabs);
        Most(_topWeaponTitle, TopWeapon);
        Most(_topEnemyTitle, TopEnemy);
        Run("stats.friendgave");
        TeamTable.AddSection(_ui.Text("stats.group.survival"), Group);
        Live(StatRow.Taken);
        Live(StatRow.Downs);
        Run("stats.downtime");
        Run("stats.downcause");
        Run("stats.friendtook");
        Live(StatRow.Dodges);
        TeamTable.AddSection(_ui.Text("stats.group.team"), Group);
        Live(StatRow.Revives);
        Live(StatRow.Rescues);
        Run("stats.rescuetime");
        Live(StatRow.Packs);
        Live(StatRow.Supplied);
        TeamTable.AddSection(_ui.Text("stats.group.field"), Group);
        Live(StatRow.Woken);
        Live(StatRow.Mines);
        // The compare table is built last, after every team row is in place.
        BuildCompare();
    }

    // a sources cell: exact when the flag says so, otherwise an estimate
    private static StatCell Cell(bool exact, string text) => exact ? Exact(text) : Guess(text);

    // A weapon row's name: a placed sentry and a mine by their own words,
    // else the loadout's weapon, else unknown
    private static string WeaponName(Analysis analysis, int slot, int wielded)
    {
        if (wielded == SentryWielded) return _ui.Text("wp.sentry");
        if (wielded == MineWielded) return _ui.Text("feed.explosion");
        // The loadout comes from the holder at the largest possible time; an empty weapon name
        // falls back to the unknown word.
        var weapon = Weapon(HolderAt(analysis, slot, uint.MaxValue).Loadout, wielded);
        return weapon.Length > 0 ? weapon : _ui.Text("wp.unknown");
    }

    private static string CauseText(DownCause cause, int grab, ulong enemy, int attacker, Analysis analysis)
    {
        // friendly fire names the shooter
        if (attacker >= 0)
            return _ui.Text("cause.friend", ForgeUI.PlayerName.Plain(HolderAt(analysis, attacker, uint.MaxValue).Name));
        // A grab picks its text by the grab number; any other cause uses "cause." followed by the
        // enum name in lower case.
        var head = cause == DownCause.Grabbed
            ? _ui.Text("cause.grab." + grab.ToString(CultureInfo.InvariantCulture))
            : _ui.Text("cause." + cause.ToString().ToLowerInvariant());
        // An enemy id of 0 adds nothing; any other id adds the enemy's name after a dot.
        return enemy == 0 ? head : head + " · " + EnemyName(enemy);
    }

    /// <summary>
    /// Ten marker kinds are shown on the bar; all the rest are left off.
    /// </summary>
    private static bool OnBar(MarkerKind kind) => kind is MarkerKind.Kill or MarkerKind.Down
        or MarkerKind.Alarm or MarkerKind.Wave or MarkerKind.Scan or MarkerKind.Checkpoint
        or MarkerKind.Reactor or MarkerKind.WorldEvent or MarkerKind.Ping or MarkerKind.Note;

    // the bar's extra markers: the match's wipes, then the highlights with
    // their texts by index
    private static void AddBarExtras(Analysis analysis)
    {
        // With no timeline bar, no marks are added.
        if (_bar == null) return;
        foreach (var time in analysis.Wipes)
            _bar.Marks.Add(new TimelineMark(time, UIKitColors.Alert, _ui.Text("mark.wipe"), 0, TimelineShape.Tick));
        foreach (var highlight in _highlights)
            _bar.Marks.Add(new TimelineMark(highlight.TimeMs, UIKitColors.MenuOver,
                HighlightTexts.Count > 0
                    ? HighlightTexts[Math.Min(_highlights.IndexOf(highlight), HighlightTexts.Count - 1)]
                    : _ui.Text("tab.highlights"), 0, TimelineShape.Diamond));
    }

    private static void PageButtons(HudCanvas c, float right, float y)
    {
        var x = right;
        // Buttons are placed from the right edge leftward, last key first, with Button moving x by
        // ref. Clicking sets _page to the key's index, so PageKeys has to be in StatsPage order.
        for (var i = PageKeys.Length - 1; i >= 0; i--)
            if (c.Button(ref x, y, _ui.Text(PageKeys[i]), (int)_page == i, Lit))
                _page = (StatsPage)i;
    }
}
