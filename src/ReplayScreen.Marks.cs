/*
 * Turns a loaded analysis into what the replay screen shows, and draws parts of its HUD. The data
 * covers timeline marks and objective spans, time-sorted event, highlight and chat rows,
 * per-player stat cells, and the most-used weapon and most-killed foe per player. Mark is the
 * entry point. It stores the analysis in _marked, which Statistics and EnemyHealthText later read,
 * and it fills KillTexts in step with _kills so Statistics can pair them by index. Player slots
 * are handled as 0–3 throughout; other slot values fall back to an empty or placeholder name and
 * the neutral text colour. Roster, the info line, the camera buttons, the hints and the tabs are
 * per-frame helpers that read the arrays Mark and Roster fill.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using ForgeCore;
using ForgeUI;
using Player;
using UnityEngine;

namespace ForgeReplay;

internal static partial class ReplayScreen
{
      private static void Mark(Analysis analysis)
      {
            _marked = analysis;
            // Cached list widths are reset on every call, including when there is no bar and
            // nothing else gets rebuilt.
            System.Array.Clear((System.Array)ListWidths);
            if ((object)_bar == null)
            {
                return;
            }

            _bar.Marks.Clear();
            _bar.Spans.Clear();
            // Lane 0 is labelled as the team lane and lane 1 as the level lane, matching the two
            // values MarkLane returns.
            _bar.Lanes = new string[2]
            {
                _ui.Text("tl.team"),
                _ui.Text("tl.level")
            };
            _bar.PreviousLabel = _ui.Text("tl.prev");
            _bar.NextLabel = _ui.Text("tl.next");
            // With a null analysis the bar keeps its labels but shows no marks or spans.
            if (analysis != null)
            {
                Spans(analysis, _bar.Spans);
            }

            // Chat rows are emptied before the null check, so unloading a replay clears the chat
            // list here; the event and highlight rows are cleared further down.
            ChatRows.Clear();
            if (analysis == null)
            {
                return;
            }

            // KillTexts is rebuilt in the same order as _kills, so entry i describes kill i;
            // Statistics depends on that pairing.
            _kills = analysis.Kills;
            KillTexts.Clear();
            foreach (KillLine kill in _kills)
            {
                  // The killer is resolved at the kill's own time, so a slot whose occupant
                  // changed during the match credits whoever held it then.
                  SlotHolder killer = HolderAt(analysis, kill.Killer, kill.TimeMs);
                  // Kind 1 takes the loadout's melee weapon, 2 the explosion text, 3 the sentry
                  // text, and any other kind the weapon from the loadout and the Wielded value.
                  KillTexts.Add((
                        PlayerName.Plain(killer.Name),
                        kill.Kind == 1 ? MeleeWeapon(killer.Loadout) : (kill.Kind == 2 ? _ui.Text("feed.explosion") : (kill.Kind == 3 ? _ui.Text("wp.sentry") : Weapon(killer.Loadout, kill.Wielded))),
                        EnemyName(kill.EnemyDataId)));
            }

            EventRows.Clear();
            // These cursors walk WorldEvents and Notes in marker order, so the nth WorldEvent
            // marker receives the nth world event's detail text.
            int detail = 0;
            int note = 0;
            // Last ping time per slot, with a flag for whether the slot has pinged yet; used to
            // collapse bursts of pings.
            uint[] pingAt = new uint[4];
            bool[] pinged = new bool[4];
            foreach (Marker mark in analysis.Markers)
            {
                string holder = ((mark.Slot >= 0 && mark.Slot < 4) ? ("  " + HolderAt(analysis, mark.Slot, mark.TimeMs).Name) : "");
                // The text key comes from the lower-cased enum name, e.g. MarkerKind.WorldEvent
                // looks up "mark.worldevent".
                string text = _ui.Text("mark." + mark.Kind.ToString().ToLowerInvariant()) + holder;
                if (mark.Kind == MarkerKind.WorldEvent && detail < analysis.WorldEvents.Count)
                {
                      text += WorldEventDetail(analysis.WorldEvents[detail++].Item2);
                }

                if (mark.Kind == MarkerKind.Note)
                {
                    // Notes whose Mark flag is false are skipped, so each Note marker takes the
                    // next flagged note; once notes run out, the marker keeps its generic text.
                    while (note < analysis.Notes.Count && !analysis.Notes[note].Mark)
                    {
                        note++;
                    }

                    if (note < analysis.Notes.Count)
                    {
                        NoteLine plugin = analysis.Notes[note++];
                        // Payloads over 60 characters are cut to 60 plus an ellipsis; an empty
                        // payload drops the colon entirely.
                        text = plugin.ModId + "  " + plugin.Kind + ((plugin.Payload.Length > 0) ? (": " + ((plugin.Payload.Length > 60) ? plugin.Payload.Substring(0, 60) + "…" : plugin.Payload)) : "");
                    }
                }

                // A ping less than 3000 ms after the same slot's previous ping is left out of both
                // the bar and the list. The stored time is updated even for dropped pings, so
                // pings at 1000, 3500 and 6000 keep only the first: each gap is 2500. Times are
                // unsigned, so an earlier time wraps to a huge difference and is kept.
                bool alreadyPinged = mark.Kind == MarkerKind.Ping && mark.Slot is >= 0 and < 4 && pinged[mark.Slot] && mark.TimeMs - pingAt[mark.Slot] < 3000;
                if (mark.Kind == MarkerKind.Ping && mark.Slot is >= 0 and < 4)
                {
                    pinged[mark.Slot] = true;
                    pingAt[mark.Slot] = mark.TimeMs;
                }

                if (!alreadyPinged)
                {
                    // Only kinds OnBar accepts reach the timeline; every marker that isn't a
                    // collapsed ping gets an event row. Its last field records its insertion
                    // position.
                    if (OnBar(mark.Kind))
                    {
                        _bar.Marks.Add(new TimelineMark(mark.TimeMs, MarkColour(mark.Kind, mark.Slot), text, MarkLane(mark.Kind), MarkShape(mark.Kind)));
                    }

                    EventRows.Add(new ListRow(mark.TimeMs, MarkColour(mark.Kind, mark.Slot), text, EventRows.Count));
                }
            }

            // Wake rows are appended after all marker rows and interleaved with them by the sort
            // below.
            foreach (WakeLine wake in analysis.Wakes)
            {
                  bool named = wake.Waker is >= 0 and < 4;
                  // Sensed wakes with Action 2 to 10 use a per-action key such as "wake.act.5";
                  // other Action values use the generic sensed text.
                  string label = wake.Cause switch
                  {
                        WakeCause.Sensed => (wake.Action is >= 2 and <= 10 ? _ui.Text("wake.act." + wake.Action.ToString(System.Globalization.CultureInfo.InvariantCulture)) : _ui.Text("wake.sensed")),
                        WakeCause.Noise => _ui.Text("wake.noise"),
                        WakeCause.Damage => _ui.Text("wake.damage"),
                        WakeCause.Passed => _ui.Text("wake.passed"),
                        WakeCause.Door => _ui.Text("wake.door"),
                        WakeCause.Explosion => _ui.Text("wake.blast"),
                        WakeCause.Sentry => _ui.Text("wake.sentry"),
                        _ => "",
                  },
                  waker = named ? PlayerName.Plain(HolderAt(analysis, wake.Waker, wake.TimeMs).Name) : _ui.Text("wake.unknown");
                  // A chain count is appended only when Chain is positive.
                  string line = _ui.Text("wake.line", waker, label, EnemyName(wake.EnemyDataId)) + ((wake.Chain > 0) ? " " + _ui.Text("wake.chain", wake.Chain) : "");
                  // Wakes with no known waker use the neutral text colour instead of a player
                  // colour.
                  EventRows.Add(new ListRow(wake.TimeMs, (!named) ? ForgeUI.UIKitColors.GameText : ForgeUI.UIKit.PlayerColour(wake.Waker), line, EventRows.Count));
            }

            // List.Sort is not stable, so rows with equal times may swap; the insertion index
            // stored in each row is unaffected.
            EventRows.Sort((Comparison<ListRow>)((ListRow a, ListRow b) => a.TimeMs.CompareTo(b.TimeMs)));
            _highlights = Highlights.Pick(analysis, Replayer.Boss);
            // With no clock the duration is 0.
            _idle = Pacing.IdleSpans(analysis.Busy, Replayer.Clock?.DurationMs ?? 0);
            HighlightTexts.Clear();
            foreach (Highlight highlight in _highlights)
            {
                  // Highlights outside slots 0–3 get an empty name.
                  string who = ((highlight.Slot < 0 || highlight.Slot >= 4) ? "" : HolderAt(analysis, highlight.Slot, highlight.TimeMs).Name);
                  HighlightTexts.Add(highlight.Kind switch
                  {
                        HighlightKind.MultiKill => _ui.Text("hl.multikill", who, highlight.Count),
                        HighlightKind.Rescue => _ui.Text("hl.rescue", who, (highlight.Count is >= 0 and < 4) ? HolderAt(analysis, highlight.Count, highlight.TimeMs).Name : "?"),
                        HighlightKind.BossKill => _ui.Text("hl.boss", who, EnemyName(highlight.EnemyDataId)),
                        _ => _ui.Text("hl.wipe"),
                  });
            }

            HighlightRows.Clear();
            for (int i = 0; i < _highlights.Count; i++)
            {
                  Highlight highlight = _highlights[i];
                  // The colour goes to alert for a wipe, good for a rescue, otherwise the player's
                  // colour or neutral text. HighlightTexts[i] is paired with _highlights[i] by
                  // index.
                  HighlightRows.Add(new ListRow(highlight.TimeMs, (highlight.Kind == HighlightKind.Wipe) ? ForgeUI.UIKitColors.Alert : ((highlight.Kind == HighlightKind.Rescue) ? ForgeUI.UIKitColors.Good : ((highlight.Slot is >= 0 and < 4) ? SlotColour(highlight.Slot) : ForgeUI.UIKitColors.GameText)), HighlightTexts[i], i));
            }

            foreach (ChatLine chat in analysis.Chat)
            {
                  // Chat from a negative slot is attributed to "?"; only slots 0–3 get a player
                  // colour.
                  string speaker = ((chat.Slot >= 0) ? PlayerName.Plain(HolderAt(analysis, chat.Slot, chat.TimeMs).Name) : "?");
                  ChatRows.Add(new ListRow(chat.TimeMs, (chat.Slot is >= 0 and < 4) ? SlotColour(chat.Slot) : ForgeUI.UIKitColors.GameText, speaker + ": " + chat.Text, ChatRows.Count));
            }

            for (int slot = 0; slot < 4; slot++)
            {
                  // Records for each slot whether anyone held it at any point, from the header's
                  // player list and the presence log.
                  EverHeld[slot] = ReplayFeed.EverHeld(slot, _header.Players, analysis.Presence);
            }

            // The bar extras, pages and rating are built after all rows exist. The stats clock is
            // created before Statistics, which is evaluated at the current playback position, or 0
            // without a clock.
            AddBarExtras(analysis);
            BuildPages(analysis);
            BuildRating(analysis);
            _statsClock = new StatsClock(analysis);
            Statistics(_statsClock.Players, Replayer.Clock?.PositionMs ?? 0);
      }
      /// <summary>
      /// The briefing is built from the intel, the joined subheader and subtext, and the subtitle.
      /// Empty pieces and exact duplicates are dropped, the rest are joined with " / " and cut to
      /// 160 characters plus "...". A positive delay is prefixed with at most one decimal, so 2.5
      /// prints "2.5" and 3.0 prints "3".
      /// </summary>
      private static string WorldEventDetail(WorldEventLine line)
      {
            List<string> parts = new List<string>(3);
            foreach (string text in new string[3]
            {
                line.Intel,
                (line.SubHeader + " " + line.SubText).Trim(),
                line.Subtitle
            })
            {
                if (text.Length > 0 && !parts.Contains(text))
                {
                    parts.Add(text);
                }
            }

            // Any run of line breaks with its surrounding whitespace becomes a single space, e.g.
            // "a \r\n  b" becomes "a b".
            string briefing = Regex.Replace(string.Join(" / ", parts), "\\s*[\\r\\n]+\\s*", " ");
            if (briefing.Length > 160)
            {
                briefing = briefing.Substring(0, 160) + "...";
            }

            return "  " + ((line.DelayS > 0f) ? (_ui.Text("mark.delay", line.DelayS.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)) + "  ") : "") + briefing;
      }

      /// <summary>
      /// The fallback label is 1-based, so slot 0 is offered as player 1. A null analysis uses the
      /// shared empty presence log.
      /// </summary>
      private static SlotHolder HolderAt(Analysis analysis, int slot, uint timeMs)
      {
            return ReplayFeed.Holder(slot, timeMs, _header.Players, analysis?.Presence ?? ReplayScreen.NoPresence, _ui.Text("player.slot", slot + 1));
      }

      /// <summary>
      /// The per-slot arrays are rebuilt only when the number of presence entries up to now changes
      /// or a different analysis object arrives. Scrubbing within the same presence interval costs
      /// nothing.
      /// </summary>
      private static void Roster(Analysis analysis, uint now)
      {
            int presence = ReplayFeed.PresenceUpTo(analysis?.Presence ?? ReplayScreen.NoPresence, now);
            // The analysis is compared by reference, so a newly built analysis forces a rebuild
            // even when the presence counts match.
            if (presence == _presenceSeen && (object)analysis == (object)_rosterOf)
            {
                  return;
            }

            _presenceSeen = presence;
            _rosterOf = analysis;
            for (int i = 0; i < 4; i++)
            {
                  SlotHolder holder = HolderAt(analysis, i, now);
                  // The loadout is compared by reference, not by text. A different string object
                  // clears the cached card status, so it is recomputed for the new loadout.
                  if ((object)holder.Loadout != (object)Loadouts[i])
                  {
                        CardStatus[i] = null;
                  }

                  Names[i] = PlayerName.Plain(holder.Name);
                  // A name colour is kept only when PlayerName.Colour yields a parsable HTML
                  // colour, and it is passed through Readable; otherwise the entry is null.
                  NameColours[i] = PlayerName.Colour(holder.Name) is { } hex && ColorUtility.TryParseHtmlString(hex, out var colour) ? Readable(colour) : null;
                  Loadouts[i] = holder.Loadout;
                  InRecording[i] = holder.Filled;
                  Known[i] = holder.Known;
            }
      }

      /// <summary>
      /// Relies on enum order: every kind declared up to Revive, plus Chat and Ping, goes on lane 0
      /// (team) and all others on lane 1 (level).
      /// </summary>
      private static int MarkLane(MarkerKind kind)
      {
            return (kind <= MarkerKind.Revive || kind == MarkerKind.Chat || kind == MarkerKind.Ping) ? 0 : 1;
      }

      private static TimelineShape MarkShape(MarkerKind kind)
      {
            return kind switch
            {
                  MarkerKind.Kill => TimelineShape.Downed,
                  MarkerKind.Down => TimelineShape.Hexagon,
                  MarkerKind.Revive => TimelineShape.Plus,
                  MarkerKind.Alarm or MarkerKind.Checkpoint => TimelineShape.Triangle,
                  MarkerKind.Scan or MarkerKind.Terminal => TimelineShape.Square,
                  _ => TimelineShape.Downward,
            };
      }

      /// <summary>
      /// Walks objective lines per layer (0–2) and turns each active stretch into a span. A status
      /// from 1 to 39 opens a span if none is open, and any other status closes it. For example,
      /// layer 1 active at 5000 and at 40 by 9000 gives a 5000–9000 span. Further active lines
      /// while a span is open do not move its start.
      /// </summary>
      private static void Spans(Analysis analysis, List<TimelineSpan> spans)
      {
            Color Colour(int layer)
            {
                return layer switch
                {
                        1 => Fade(ForgeUI.UIKitColors.Warn, 0.8f),
                        0 => Fade(ForgeUI.UIKitColors.GameText, 0.8f),
                        _ => Fade(ForgeUI.UIKitColors.Infection, 0.8f),
                };
            }

            // -1 marks a layer with no open span; long holds any uint time as well as that
            // sentinel.
            long[] open = new long[3] { -1L, -1L, -1L };
            foreach (ObjectiveLine line in analysis.Objectives)
            {
                // Lines on layers outside 0–2 are ignored.
                if (line.Layer is < 0 or > 2)
                {
                    continue;
                }
                bool active = line.Status is > 0 and < 40;
                if (active && open[line.Layer] < 0)
                {
                    open[line.Layer] = line.TimeMs;
                }
                else if (!active && open[line.Layer] >= 0)
                {
                    spans.Add(new TimelineSpan((uint)open[line.Layer], line.TimeMs, Colour(line.Layer)));
                    open[line.Layer] = -1L;
                }
            }

            // Spans still open at the end run to the clock's duration, but only if it lies after
            // their start; with no clock the end is 0, so none are added.
            uint end = Replayer.Clock?.DurationMs ?? 0;
            for (int layer = 0; layer < 3; layer++)
            {
                if (open[layer] >= 0 && end > open[layer])
                {
                    spans.Add(new TimelineSpan((uint)open[layer], end, Colour(layer)));
                }
            }
      }

      private static Color MarkColour(MarkerKind kind, int slot)
      {
            return kind switch
            {
                  MarkerKind.Kill => ((slot is >= 0 and < 4) ? SlotColour(slot) : ForgeUI.UIKitColors.GameText),
                  MarkerKind.Down => ForgeUI.UIKitColors.Downed,
                  MarkerKind.Revive => ForgeUI.UIKitColors.Good,
                  MarkerKind.Alarm or MarkerKind.Wave => ForgeUI.UIKitColors.Alert,
                  MarkerKind.Ping => ForgeUI.UIKitColors.Warn,
                  MarkerKind.Chat => ForgeUI.UIKitColors.MenuOver,
                  MarkerKind.Note => ForgeUI.UIKitColors.Good,
                  _ => ForgeUI.UIKitColors.Faded(ForgeUI.UIKitColors.GameText, 0.8f),
            };
      }

      /// <summary>
      /// Fills the stat grid (rows × 4 slots) from the analysis stored by Mark, and does nothing if
      /// Mark has not run with an analysis. Estimated cells are wrapped in the estimate text, and
      /// the explanation lines depend on whether estimates came from inferred rows or from others.
      /// Then it ranks each slot's kills up to now by weapon and by foe.
      /// </summary>
      private static void Statistics(PlayerStats[] players, uint now)
      {
            Analysis analysis = _marked;
            if (analysis == null)
            {
                  return;
            }

            _stats = new StatCell[ReplayFeed.Rows.Length, 4];
            float full = FullHealth();
            bool estimated = false;
            bool inferred = false;
            for (int row = 0; row < ReplayFeed.Rows.Length; row++)
            {
                  for (int slot = 0; slot < 4; slot++)
                  {
                        StatCell cell = ReplayFeed.Cell(ReplayFeed.Rows[row], players[slot], analysis, slot, full);
                        // An estimate in a row listed in InferredRows sets only the inferred flag;
                        // any other estimate sets only the estimated flag.
                        if (cell.Quality == StatQuality.Estimate && System.Array.IndexOf<StatRow>(ReplayFeed.InferredRows, ReplayFeed.Rows[row]) >= 0)
                        {
                              inferred = true;
                        }
                        else if (cell.Quality == StatQuality.Estimate)
                        {
                              estimated = true;
                        }

                        _stats[row, slot] = (cell.Quality == StatQuality.Estimate) ? new StatCell(_ui.Text("estimate", cell.Text), cell.Quality) : cell;
                  }
            }

            HowTexts.Clear();
            string why = ReplayList.EstimateWhy(estimated, inferred);
            if (why.Length > 0)
            {
                  // EstimateWhy may return several lines separated by newlines; each becomes its
                  // own entry.
                  HowTexts.AddRange(why.Split('\n'));
            }

            for (int slot = 0; slot < 4; slot++)
            {
                  Dictionary<string, int> weapons = new Dictionary<string, int>();
                  Dictionary<string, int> foes = new Dictionary<string, int>();
                  // Bounded by both lists, in case they differ in length.
                  for (int i = 0; i < _kills.Count && i < KillTexts.Count; i++)
                  {
                        KillLine kill = _kills[i];
                        if (kill.Killer == slot && kill.TimeMs <= now)
                        {
                              var (_, weapon, foe) = KillTexts[i];
                              // Kills with an empty weapon text count toward the foe tally but not
                              // the weapon tally.
                              if (weapon.Length > 0)
                              {
                                    weapons[weapon] = (weapons.TryGetValue(weapon, out int wSeen)) ? (wSeen + 1) : 1;
                              }

                              foes[foe] = foes.TryGetValue(foe, out int fSeen) ? (fSeen + 1) : 1;
                        }
                  }

                  TopWeapon[slot] = Top(weapons);
                  TopEnemy[slot] = Top(foes);
            }

            BuildTeamTable();
      }

      /// <summary>
      /// The highest count wins, and ties go to the ordinally smaller name: {"b":2, "a":2, "c":1}
      /// gives "a · 2". An empty tally returns an empty string.
      /// </summary>
      private static string Top(Dictionary<string, int> counts)
      {
            string best = "";
            int bestCount = 0;
            foreach (var (name, count) in counts)
            {
                  if (count > bestCount || (count == bestCount && string.CompareOrdinal(name, best) < 0))
                  {
                        best = name;
                        bestCount = count;
                  }
            }

            return (bestCount != 0) ? (best + " · " + bestCount.ToString(

System.Globalization.CultureInfo.InvariantCulture)) : "";
      }

      /// <summary>
      /// The plate colour's own alpha is forced to 1, then faded by alpha capped at 1, so
      /// Plate(1.2f) gives the same result as Plate(1f).
      /// </summary>
      private static Color Plate(float alpha = 1f)
      {
            return ForgeUI.UIKitColors.Faded(new Color(ReplayPlate.Back.r, ReplayPlate.Back.g, ReplayPlate.Back.b, 1f), System.Math.Min(1f, 1f * alpha));
      }

      private static Color Fade(Color colour, float alpha)
      {
            return ForgeUI.UIKitColors.Faded(colour, alpha);
      }

      /// <summary>
      /// Luma uses weights 0.3/0.59/0.11. Colours under 0.45 are blended toward White by (0.45 −
      /// luma) / (1 − luma): black moves 45% of the way, and a colour of luma 0.2 moves 0.25 / 0.8
      /// = 31.25%. Luma of 1 never reaches the division.
      /// </summary>
      private static Color Readable(Color c)
      {
          const float MinLuma = 0.45f;
            float luma = 0.3f * c.r + 0.59f * c.g + 0.11f * c.b;
            return luma < MinLuma ? Color.Lerp(c, White, (MinLuma - luma) / (1f - luma)) : c;
      }

      /// <summary>
      /// Nothing is drawn until TapSeconds have passed since the close key went down. The fill then
      /// grows over the next 0.65 s. At held 0.5 the fill is 160 wide and drawn at x − 160 + 80,
      /// i.e. x − 80.
      /// </summary>
      private static void Leaving(HudElement hud, HudCanvas c, float x, float y)
      {
            if (Frame.UnscaledTime - _closeFrom < TapSeconds)
            {
                    return;
            }
            float held = System.Math.Clamp((Frame.UnscaledTime - _closeFrom - TapSeconds) / 0.65f, 0f, 1f);
            using (HudPointer.Popup(hud, x, y, 360f, 64f))
            {
                      c.Plate(x, y, 360f, 64f, ReplayScreen.Cut, Plate(1.2f));
                      c.Text(_ui.Text("exit.hold", ReplayKeys.Name(ReplayKeys.Close)), x, y + 12f, ReplayScreen.TipPx, ForgeUI.UIKitColors.MenuOver, HudAlign.Center, true);
                      c.Rect(x, y - RatingGap, 320f, 6f, Fade(ForgeUI.UIKitColors.GameText, 0.15f));
                      if (held > 0f)
                      {
                                c.Rect(x - 160f + 320f * held / 2f, y - RatingGap, 320f * held, 6f, ForgeUI.UIKitColors.Alert);
                      }
            }
      }

      /// <summary>
      /// The buttons are laid out from the right edge through the ref x, with an extra CameraStep
      /// gap after the auto button. The final x is returned so the caller can place content to its
      /// left. The three player-bound modes are passed observing, which is true only while slot 0–3
      /// is followed.
      /// </summary>
      private static float CameraButtons(HudCanvas c, float right, float y)
      {
            int watched = Replayer.Follow;
            bool observing = watched is >= 0 and <= 3;
            ViewMode mode = ReplayCamera.Mode;
            float x = right;
            if (c.Button(ref x, y, _ui.Text("cam.auto"), _auto, ReplayScreen.Lit))
            {
                    ToggleAuto();
            }

            x -= ReplayScreen.CameraStep;
            if (c.Button(ref x, y, _ui.Text("cam.free"), mode == ViewMode.Free, ReplayScreen.Lit))
            {
                    ReplayCamera.SetMode(ViewMode.Free);
            }

            if (c.Button(ref x, y, _ui.Text("cam.eyes"), mode == ViewMode.Eye, ReplayScreen.Lit, observing))
            {
                    ReplayCamera.SetMode(ViewMode.Eye);
            }

            if (c.Button(ref x, y, _ui.Text("cam.chase"), mode == ViewMode.Follow, ReplayScreen.Lit, observing))
            {
                    ReplayCamera.SetMode(ViewMode.Follow);
            }

            if (c.Button(ref x, y, _ui.Text("cam.orbit"), mode == ViewMode.Orbit, ReplayScreen.Lit, observing))
            {
                    ReplayCamera.SetMode(ViewMode.Orbit);
            }

            return x;
      }

      /// <summary>
      /// Widths start at −20 so n parts get n − 1 gaps of 20. For parts 100 and 60 wide the total
      /// is 180, capped at the zone width minus 24, and the text is centred in the zone. Parts are
      /// then fitted to the remaining width, and drawing stops once less than 24 remains. Zones
      /// under 48 wide draw nothing.
      /// </summary>
      private static void InfoLine(HudCanvas c, WorldState state, HudBox zone, float y)
      {
            InfoParts.Clear();
            InfoOf(state);
            if (InfoParts.Count == 0 || zone.Width < 48f)
            {
                    return;
            }

            float combined = -20f;
            foreach (var (text, _, small) in InfoParts)
            {
                    combined += c.TextWidth(text, ReplayScreen.TipPx, small) + 20f;
            }

            combined = System.Math.Min(combined, zone.Width - 24f);
            float x = (zone.Left + zone.Right - combined) / 2f;
            TagPlate(c, x + combined / 2f, y, combined + 24f);
            float drawn = x;
            foreach (var (text, ink, small) in InfoParts)
            {
                    if (x + combined - drawn < 24f)
                    {
                            return;
                    }

                    string visible = c.FitText(text, ReplayScreen.TipPx, small, x + combined - drawn);
                    if (visible.Length > 0)
                    {
                            drawn += c.Text(visible, drawn, y, ReplayScreen.TipPx, ink, HudAlign.Left, small) + 20f;
                    }
            }
      }

      private static void TagPlate(HudCanvas c, float x, float y, float width)
      {
        c.Plate(x, y, width, 26f, 3f, Plate(0.8f));
      }

      /// <summary>
      /// The info line prefers the enemy the camera is locked on. Otherwise it shows "nobody" when
      /// no slot 0–3 is followed, or the player's name, held item and health. Part drops empty
      /// texts.
      /// </summary>
      private static void InfoOf(WorldState state)
      {
            void Part(string text, Color ink, bool bold)
            {
                    if (text.Length > 0)
                    {
                            InfoParts.Add((text, ink, bold));
                    }
            }

            int watched = Replayer.Follow;
            bool observing = watched is >= 0 and <= 3;
            if (ReplayCamera.Enemy >= 0 && state.Enemies.TryGetValue(ReplayCamera.Enemy, out var foe))
            {
                    Part(FoeTitle.Of((foe.DataId, ReplayKeys.Name(ReplayKeys.Close)), v => _ui.Text("plate.enemy", EnemyName(v.Item1), v.Item2)), ForgeUI.UIKitColors.GameText, true);
                    var (foeHealth, warn) = EnemyHealthText(state, ReplayCamera.Enemy);
                    Part(foeHealth, warn ? ForgeUI.UIKitColors.Warn : ForgeUI.UIKitColors.GameText, true);
            }
            else if (!observing)
            {
                    Part(_ui.Text("cam.nobody"), ForgeUI.UIKitColors.MenuOver, true);
            }
            else
            {
                Part(Names[watched], NameColour(watched, SlotColour(watched)), true);
                Part(HeldText(watched), ForgeUI.UIKitColors.GameText, false);
                // Card health on a 0–127 scale becomes an integer percent: 127 gives 100 and 64
                // gives 50. Negative values show 0.
                Part(HealthLine.Of((CardHealth[watched] < 0) ? 0 : (CardHealth[watched] * 100 / 127), share => _ui.Text("plate.health", share)), ForgeUI.UIKitColors.GameText, true);
                // The no-aim notice fires at most once per slot, because NoAimTold stays set
                // afterwards.
                if (ReplayCamera.Mode == ViewMode.Eye && !NoAimTold[watched] && !ReplayExtras.Aim(state, watched, out _) && !ReplayExtras.Gun(state, watched, out _))
                {
                        NoAimTold[watched] = true;
                        Notices.Push(_ui.Text("toast.noaim", Names[watched]), ForgeUI.NoticeTone.Neutral, 6f, Frame.UnscaledTime);
                }
          }
      }

      /// <summary>
      /// Uses the analysis health track at the current playback position when it has a value,
      /// clamped at 0 and not flagged. Otherwise it estimates from the pose state shifted right by
      /// 2 over 31: 15 with a max of 100 gives 48, marked approximate and flagged to warn. A
      /// missing enemy, or a max that is not above 0 (which includes NaN), returns empty text.
      /// </summary>
      private static (string Text, bool Warn) EnemyHealthText(WorldState state, int enemy)
      {
            if (!state.Enemies.TryGetValue(enemy, out var foe) || !(foe.Max > 0f))
            {
                    return ("", false);
            }

            uint now = Replayer.Clock?.PositionMs ?? 0;
            int max = (int)MathF.Round(foe.Max);
            Analysis analysis = _marked;
            if (analysis?.HealthTrack.At(enemy, now, out float tracked) is true)
            {
                    return (FoeHealth.Of(((int)MathF.Round(Math.Max(0f, tracked)), max, false), v => FoeHealthText(v)), false);
            }

            float share = (state.Poses[enemy].State >> 2) / 31f;
            return (FoeHealth.Of(((int)MathF.Round(share * foe.Max), max, true), v => FoeHealthText(v)), true);
      }

      private static string FoeHealthText((int Health, int Max, bool Approximate) v)
      {
            return _ui.Text(v.Approximate ? "plate.foehealthabout" : "plate.foehealth", Whole(v.Health), Whole(v.Max));
      }

      /// <summary>
      /// A held in-level carry item shows its carry name. Otherwise the held slot's position in
      /// BlockSlots selects the block name, and an unknown slot or null name gives an empty string.
      /// </summary>
      private static string HeldText(int slot)
      {
            if (CardHeld[slot] == InventorySlot.InLevelCarry)
            {
                    return CarryNames[slot];
            }

            int block = System.Array.IndexOf(BlockSlots, CardHeld[slot]);
            return ((block >= 0) ? Blocks[slot, block].Name : null) ?? "";
      }

      /// <summary>
      /// The hint parts are rebuilt only when the UI mode or one of the three key names changes;
      /// the names are cached in HintNames. Placement runs every call, and the row hides when its
      /// extent passes max. In UI mode the camera key always shows "Ctrl" and the second key is
      /// Close instead of PlayerNext.
      /// </summary>
      private static void Hints(float right, float y, float max)
      {
        HintRow hints = _hints;
        if (hints is null)
        {
            return;
        }

            bool inUi = ReplayCamera.Ui;
            string cameraName = inUi ? "Ctrl" : ReplayKeys.Name(ReplayKeys.CameraNext);
            string closeName = inUi ? ReplayKeys.Name(ReplayKeys.Close) : ReplayKeys.Name(ReplayKeys.PlayerNext);
            // The watch keys are shown as a range from the first watch key to the fourth.
            string watchName = WatchKeys.Of((ReplayKeys.Name(ReplayKeys.Watch[0]), ReplayKeys.Name(ReplayKeys.Watch[3])), v => v.Item1 + "–" + v.Item2);
            bool changed = !_hintSet || inUi != _hintUi || cameraName != HintNames[0] || closeName != HintNames[1] || watchName != HintNames[2];
            _hintSet = true;
            _hintUi = inUi;
            HintNames[0] = cameraName;
            HintNames[1] = closeName;
            HintNames[2] = watchName;
            if (changed)
            {
                  hints.Set(inUi
                        ? new[] { HintPart.Key(cameraName, false), HintPart.Word(_ui.Text("hint.back")), HintPart.Key(closeName, true), HintPart.Word(_ui.Text("hint.close")) }
                        : new[] { HintPart.Key(cameraName, false), HintPart.Word(_ui.Text("hint.camera")), HintPart.Key(closeName, true), HintPart.Word(_ui.Text("hint.player")), HintPart.Key(watchName, true), HintPart.Word(_ui.Text("hint.watch")), HintPart.Key("Ctrl", true), HintPart.Word(_ui.Text("hint.mouse")) });
            }

            if (hints.Place(right, y) > max)
            {
                hints.Hide();
            }
      }

      private static void Tabs(HudCanvas c, float left, float y)
      {
            float x = left;
            TabButton(c, ref x, y, "tab.events", _showEvents, ReplayScreen.Tab.Events);
            TabButton(c, ref x, y, "tab.highlights", _showHighlights, ReplayScreen.Tab.Highlights);
            TabButton(c, ref x, y, "tab.chat", _showLog, ReplayScreen.Tab.Chat);
            TabButton(c, ref x, y, "tab.stats", _showStats, ReplayScreen.Tab.Stats);
      }

      private static float TabsWidth(HudCanvas c)
      {
            return c.ButtonWidth(_ui.Text("tab.events")) + c.ButtonWidth(_ui.Text("tab.highlights")) + c.ButtonWidth(_ui.Text("tab.chat")) + c.ButtonWidth(_ui.Text("tab.stats")) + TipHeight;
      }

      /// <summary>
      /// The Button call is given this tab's right edge, x + width, through a separate local, so
      /// the caller's x advances only by the width plus a 12 gap.
      /// </summary>
      private static void TabButton(HudCanvas c, ref float x, float y, string key, bool on, Tab tab)
      {
            string text = _ui.Text(key);
            float width = c.ButtonWidth(text);
            float start = x + width;
            if (c.Button(ref start, y, text, on, ReplayScreen.Lit))
            {
                    Panel(tab);
            }

            x += width + 12f;
      }

      /// <summary>
      /// The rounded percent is clamped to 0–100 and its string is cached per value, e.g. 0.456
      /// becomes "46%". MathF.Round rounds halves to even, so exactly 0.125 gives 12.
      /// </summary>
      private static string PercentText(float share)
      {
            int percent = System.Math.Clamp((int)MathF.Round(share * 100f), 0, 100);
            return Percents[percent] ?? (Percents[percent] = percent.ToString(CultureInfo.InvariantCulture) + "%");
      }

      /// <summary>
      /// The capacity is the larger of the recorded ammo peak for this slot and ammo index and the
      /// cap taken from the loadout line. With now 45, a peak of 60 and a cap of 50 the block shows
      /// 75%. A capacity of 0 yields no text and share −1, and an unnamed gear type yields NoBlock.
      /// </summary>
      private static CardBlock AmmoBlock(string? loadout, int slot, int line, int ammo, ulong now)
      {
            string type = GearTypeNames.Name(loadout, line);
            if (type.Length == 0)
            {
                    return ReplayScreen.NoBlock;
            }

            string[] lines = loadout!.Split('\n');
            ulong peak = Replayer.Report?.AmmoPeak[slot, ammo] ?? 0;
            ulong max = Math.Max(peak, (ulong)AmmoCaps.Bullets((line < lines.Length) ? lines[line] : "", line));
            if (max == 0)
            {
                    return new CardBlock(type, "", -1f);
            }

            float share = Math.Min(1f, (float)now / (float)max);
            return new CardBlock(type, PercentText(share), share);
      }
}
