using System;
using System.Collections.Generic;
using ForgeAudio;
using ForgeCore;
using LevelGeneration;
using UnityEngine;
using AudioKit = ForgeAudio.AudioKit;

namespace ForgeReplay;

/// <summary>
/// A station terminal's logged screen: its prints, its state and what someone typed on it.
/// <para>Terminals are the world's, so they are found by the place they were recorded at rather than by index. The found
/// terminal is remembered, so a place is searched once.
/// </para><para>
/// A terminal whose screen changed is marked, and its screen is rebuilt from the log once per frame.
/// </para>
/// </summary>
internal static class Terminals
{
    /// <summary>How far from its recorded place a terminal may be found.</summary>
    private const float Reach = 3;

    /// <summary>How many of a screen's most recent lines are rebuilt.</summary>
    private const int Kept = 64;

    /// <summary>
    /// Null until first searched; left null when the level had no terminals, so later ones are
    /// still found.
    /// </summary>
    private static LG_ComputerTerminal[] _all;
    private static readonly Dictionary<ulong, LG_ComputerTerminal> ByKey = new();
    private static readonly Dictionary<ulong, List<string>> Built = new();
    /// <summary>
    /// The page and header each screen last showed; Screen skips a rebuild when the log says the
    /// same.
    /// </summary>
    private static readonly Dictionary<ulong, (int Page, string Header)> Shown = new();
    /// <summary>The state and user each terminal was last set to.</summary>
    private static readonly Dictionary<ulong, ulong> StateShown = new();
    private static readonly HashSet<ulong> Dirty = new();
    private static readonly List<string> Lines = new();
    /// <summary>
    /// Sound event ids started while a state is set silently, stopped right after.
    /// </summary>
    private static readonly List<uint> Caught = new();
    /// <summary>The keys whose terminal was looked for and not found, so each is said once.</summary>
    private static readonly HashSet<ulong> Missing = new();
    /// <summary>
    /// Keys to drop from Dirty, gathered first since a HashSet cannot change while it is
    /// enumerated.
    /// </summary>
    private static readonly List<ulong> Cleaned = new();
    private const string NoTerminal = "a recorded terminal has no terminal of the replay level at its recorded place";

    internal static void Reset()
    {
        _all = null; ByKey.Clear(); Built.Clear(); Shown.Clear(); StateShown.Clear(); Dirty.Clear(); Missing.Clear(); Cleaned.Clear(); Lines.Clear(); Caught.Clear();
    }

    /// <summary>A state change or someone using the terminal, when it is reached rather than jumped into; a jump restores.</summary>
    internal static void Present(Record r, bool sound)
    {
        var report = Replayer.Report;
        if (report == null) return;
        var rd = new PayloadReader(r.Payload);
        var key = rd.U();
        var terminal = Find(report, key);
        if (terminal == null) return;
        switch (r.EventType)
        {
            // Applied with or without sound; SetState stops the sounds when there is none.
            case ReplayExtras.TerminalState: { var state = rd.U(); var user = rd.U(); SetState(key, terminal, state, user, sound); break; }
            // When the guard fails, such as no sound or a rebuild already pending, the print falls
            // to default and marks the screen.
            case ReplayExtras.TerminalPrint when sound && !Dirty.Contains(key):
            {
                var print = ReplayExtras.Printed(r.Payload);
                if (Shown.TryGetValue(key, out var shown) && shown.Header.Length > 0) WorldStates.TerminalTyping(terminal, "", false);
                // Types 253 and 254 carry two parts split at the first tab, and 254 sets the flag;
                // 255 passes no line type.
                var tab = print.Type is 253 or 254 ? print.Text.IndexOf('\t') : -1;
                if (tab >= 0) WorldStates.TerminalPrint(terminal, print.Text[..tab], print.Text[(tab + 1)..], print.Type == 254);
                else WorldStates.TerminalPrint(terminal, print.Type == 255 ? null : (TerminalLineType)print.Type, print.Text, print.WaitS);
                // Recording what the log shows now keeps a later rebuild of this terminal from
                // redoing the screen.
                Shown[key] = (report.TerminalScreenAt(key, r.TimeMs, 0, null, out var shownHeader), shownHeader);
                break;
            }
            case ReplayExtras.TerminalTyping when sound && !Dirty.Contains(key):
            {
                var page = report.TerminalScreenAt(key, r.TimeMs, 0, null, out var header);
                WorldStates.TerminalTyping(terminal, header, true); Shown[key] = (page, header); break;
            }
            default:
                // Anything else changes the screen, which is rebuilt from the log on the next frame.
                Dirty.Add(key);
                break;
        }
    }

    /// <summary>Rebuilds, once per frame, the screens of the terminals marked as changed; a terminal not found yet stays
    /// marked.</summary>
    internal static void Frame(uint nowMs)
    {
        var report = Replayer.Report;
        if (Dirty.Count == 0 || report == null) return;
        Cleaned.Clear();
        foreach (var key in Dirty)
        {
            // A screen that throws is still unmarked, so it is not retried every frame; its
            // message is noted once.
            try { if (Screen(report, key, nowMs)) Cleaned.Add(key); }
            catch (Exception ex) { Skipped.Note("a recorded terminal screen could not be shown", ex.Message); Cleaned.Add(key); }
        }
        foreach (var key in Cleaned) Dirty.Remove(key);
        Cleaned.Clear();
    }

    internal static void Jumped(WorldState state)
    {
        var report = Replayer.Report; if (report == null) return;
        foreach (var key in report.TerminalPlaces.Keys)
        {
            var terminal = Find(report, key); if (terminal == null) continue;
            // The state is set to what the log has at the point jumped to, and the screen is marked to be rebuilt; a
            // terminal the log never changed is left as it was.
            ulong terminalState = 0, user = 0;
            // With no marked state in the log, state and user stay 0.
            if (state.Extras.TryGetValue((StateKey)(ReplayExtras.TerminalState, key), out var marked))
            {
                var rd = new PayloadReader(marked); rd.U(); terminalState = rd.U(); user = rd.U();
            }
            // A terminal never set and at 0 is left alone; one set before is set back, even to 0.
            if (StateShown.ContainsKey(key) || terminalState != 0) SetState(key, terminal, terminalState, user, false);
            // Marked only if it showed something before or the log has any screen for it.
            if (Shown.ContainsKey(key) || report.TerminalScreenAt(key, uint.MaxValue, 0, null, out _) > 0) Dirty.Add(key);
        }
    }

    // ---- Used by the terminals ----

    /// <summary>Sets a terminal's state the way the game does; when it is not reached with sound, the sounds setting it
    /// starts are stopped.</summary>
    private static void SetState(ulong key, LG_ComputerTerminal terminal, ulong state, ulong user, bool sound)
    {
        // State in the low bits, user shifted by 8: state 3, user 2 gives 0x203.
        var shown = state | user << 8;
        // Setting the same state and user again is skipped, so its sounds do not play twice.
        if (StateShown.TryGetValue(key, out var set) && set == shown) return;
        Player.PlayerAgent user0 = null;
        // Catching starts before the call, and the finally stops what was caught even when setting
        // throws.
        if (!sound) GameVoices.Catch(Caught);
        try
        {
            // Remembered only when setting worked, so a failed state is tried again.
            if (WorldStates.TerminalState(terminal, (TERM_State)state, user0)) StateShown[key] = shown;
        }
        catch (Exception ex) { Skipped.Note("a recorded terminal state could not be shown", ex.Message); }
        finally
        {
            if (!sound)
            {
                GameVoices.Catch(null);
                foreach (var id in Caught) AudioKit.StopGameEvent(id);
                Caught.Clear();
            }
        }
    }

    /// <summary>Rebuilds a terminal's screen from the log unless it already shows what the log says; false while the
    /// terminal is not found.</summary>
    private static bool Screen(Analysis analysis, ulong key, uint nowMs)
    {
        var terminal = Find(analysis, key); if (terminal == null) return false;
        var page = analysis.TerminalScreenAt(key, nowMs, 0, null, out var header);
        // Returns true without rebuilding, so the key still leaves Dirty.
        if (Shown.TryGetValue(key, out var shown) && shown == (page, header)) return true;
        Lines.Clear();
        // The lines the terminal had when found come first, then at most Kept of the log's latest
        // lines.
        if (Built.TryGetValue(key, out var lines)) Lines.AddRange(lines);
        analysis.TerminalScreenAt(key, nowMs, Kept, Lines, out _);
        WorldStates.TerminalScreen(terminal, Lines, header);
        Shown[key] = (page, header);
        return true;
    }

    /// <summary>Finds the game's terminal for a recorded key among the terminals the replay level has, caching the result;
    /// no nearby terminal at all is the level asking about something the replay has no terminal of, which is said.</summary>
    private static LG_ComputerTerminal Find(Analysis analysis, ulong key)
    {
        // A cached terminal is reused until the game object behind it is destroyed.
        if (ByKey.TryGetValue(key, out var known) && known != null && !known.WasCollected) return known;
        ByKey.Remove(key);
        LG_ComputerTerminal match = null;
        if (analysis.TerminalPlaces.TryGetValue(key, out var place))
        {
            var spot = new Vector3(place.X, place.Y, place.Z);
            // Starting at Reach keeps only terminals within 3 units; the closest wins, and on a
            // tie the later one.
            var nearest = Reach;
            var all = _all ?? (_all = LevelFind.All<LG_ComputerTerminal>());
            if (all.Length == 0) _all = null;
            foreach (var one in all)
            {
                if (one == null) continue;
                var d = Vector3.Distance(one.transform.position, spot);
                if (d <= nearest) { match = one; nearest = d; }
            }
        }
        if (match == null)
        {
            // Missing makes the note once per key; finding it later resolves that same note.
            if (Missing.Add(key)) Skipped.Note(NoTerminal, Example(key, place));
            return null;
        }
        ByKey[key] = match;
        if (Missing.Remove(key)) Skipped.Resolve(NoTerminal, Example(key, place));
        var built = new List<string>();
        // The terminal's own lines at the time it is found, kept as the base of every rebuild.
        WorldStates.TerminalLines(match, built);
        Built[key] = built;
        return match;
    }

    /// <summary>A recorded terminal as a skipped note names it: its key and where it was.</summary>
    private static string Example(ulong key, (float X, float Y, float Z) place)
        => "key " + key + " near " + place.X.ToString("0.0") + ", " + place.Y.ToString("0.0") + ", " + place.Z.ToString("0.0");
}
