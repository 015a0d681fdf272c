using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ForgeCore;
using ForgeUI;

namespace ForgeReplay;

/// <summary>
/// The recordings a player can open, with what each one is and does: where the
/// file is, playing it, starring, exporting and deleting it.
/// </summary>
internal static class ReplayList
{
    static UIKitMod _ui = null!;

    /// Order of the sortable columns.
    static readonly int[] SortChoices = { 1, StartColumn, 4, 5 };
    /// <summary>
    /// Index for index with SortChoices. Each choice is a case in Sorted; StartColumn falls to its
    /// default, the start time.
    /// </summary>
    static readonly string[] SortKeys = { "list.rundown", "list.start", "list.length", "list.result" };
    const float MinListWidth = 1100f;
    const float DetailWidth = 800f;
    const float UnderDetails = 310f;
    const int StartColumn = 3;
    /// <summary>
    /// One past the last index of Sections: a section of its own, never used as an index into
    /// Sections.
    /// </summary>
    const int Unreadable = 4;
    static int _sort = StartColumn;
    static bool _descending = true; // newest first
    static bool _rundownOpen;
    static bool _more;
    static MenuBarButton? _screen;
    /// <summary>
    /// How many opened summaries Touch keeps before dropping the least recent one.
    /// </summary>
    const int KeptReads = 3;
    /// Totals are folded in while each summary is read, so the list keeps small
    /// dictionary entries rather than the full summaries of every recording.
    static readonly Dictionary<string, Analysis> Summaries = new(StringComparer.Ordinal);
    static readonly List<string> Recent = new();
    /// <summary>
    /// Team kill and down sums per path, filled by PollSummaries and read by Counts for recordings
    /// whose own summary is partial for kills. Release leaves them in place.
    /// </summary>
    static readonly Dictionary<string, (int Kills, int Downs)> Totals = new(StringComparer.Ordinal);
    /// Identity only. The header is what decides whether a row needs reading at
    /// all.
    static readonly Dictionary<string, ReplayHeader> Wanted = new(StringComparer.Ordinal);
    static readonly HashSet<string> RatingOnly = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Values 0 to 3 index Sections (all, starred, cleared, not cleared). Unreadable selects the
    /// files that could not be read.
    /// </summary>
    static int _section;
    /// <summary>
    /// 0 is the run page, 1 the estimates with ratings, and any other value the file page.
    /// </summary>
    static int _page;
    /// Which rundown the list shows; null shows them all. It lives outside the
    /// screen so the filter survives a rebuild.
    static string? _rundown;
    static string? _chosen;
    static string _files = "";
    /// Chosen for playing while still in the lobby; started once it has been left.
    static string? _waitingFor;
    static bool _reopen;
    /// <summary>
    /// Whether a replay was active on the previous tick, so that its end is seen once.
    /// </summary>
    static bool _wasActive;
    static float _filesAt;
    /// Only while this page is on screen. The files are checked once a second,
    /// and nothing rebuilds while it is closed.
    static bool _shown;
    static readonly string[] Sections = { "list.all", "list.starred", "list.cleared", "list.notcleared" };
    /// <summary>
    /// Shared by the sort header and every list row, so the header cells line up with the row
    /// cells.
    /// </summary>
    static readonly float[] Columns = { 38f, 60f, 72f };
    static readonly int[] NoRight = System.Array.Empty<int>();
    static readonly List<PresenceLine> NoPresence = new();
    /// How long a toast reporting a problem stays up, against the normal few
    /// seconds, so there is time to read it.
    const float ProblemSeconds = 12f;
    /// Long enough to see what happened and what to do about it.
    const float DoneSeconds = 10f;

    /// <summary>
    /// The one read in flight. Keep stores the result for the detail pages, Complete lets it be
    /// rated, and Header is what the rating is recorded against.
    /// </summary>
    sealed class Reading
    {
        public string Path = "";
        public bool Keep;
        public bool Complete;
        public ReplayHeader? Header;
        public Task<Analysis> Task = null!;
        public CancellationTokenSource Cancel = null!;
    }
    static Reading? _reading;
    static MenuScreen? _built;
    /// <summary>
    /// Set on every Build and ExportStats. PollSummaries releases everything once IdleReleaseSeconds
    /// pass without one.
    /// </summary>
    static float _lastBuilt;
    /// Summaries are rebuilt from the file if the page is reopened after this.
    const float IdleReleaseSeconds = 60f;

    internal static void Load(UIKitMod ui)
    {
        _ui = ui;
        _screen = ui.AddMenuBarScreen("List", UIText.Key("list.title"), Build);
    }

    /// Reopens the list once a replay has finished or failed, and starts a
    /// replay that was waiting for the lobby to be left.
    internal static void Tick()
    {
        // Runs on every tick, even with the page closed, so the idle release and the queued rating
        // reads carry on.
        PollSummaries();
        Refresh();
        if (Replayer.Active)
        {
            // Only the change from active to inactive asks for the list back; a replay that is
            // still running never does.
            _wasActive = true;
        }
        else if (_wasActive)
        {
            _wasActive = false;
            _reopen = true;
        }
        // A pending failure requests the reopen again on every tick, so the request survives an
        // Open that did not succeed.
        if (Replayer.Failure != null)
        {
            _reopen = true;
        }
        // Both the reopen and the waiting replay act only in the NoLobby state.
        bool onSettings = (_reopen || _waitingFor != null) && GameStateManager.CurrentStateName == eGameStateName.NoLobby;
        // Open can refuse. In that case _reopen stays set and the next tick tries again.
        if (_reopen && onSettings && _screen != null && _screen.Open())
        {
            _reopen = false;
        }
        // The lobby takes a moment to leave, and the level behind it holds up
        // everything that joins a session.
        if (_waitingFor != null && onSettings && !SNetwork.SNet.IsInLobby)
        {
            // The local player can still be in the session hub after the lobby is gone, so the
            // start waits for that too.
            bool inHub = SNetwork.SNet.LocalPlayer?.IsInSessionHub ?? false;
            if (!inHub)
            {
                // Cleared before Start so the replay is started once, even if Start fails.
                string path = _waitingFor;
                _waitingFor = null;
                Replayer.Start(path);
            }
        }
    }

    static string Files()
    {
        // The library's conversion revision leads the fingerprint, so a change of revision
        // rebuilds the page even when no file changed.
        var builder = new System.Text.StringBuilder()
            .AppendLine(ReplayLibrary.ConversionRevision.ToString());
        foreach (string folder in new[] { Plugin.ReplayFolder, Path.Combine(Plugin.ReplayFolder, "starred") })
        {
            if (!Directory.Exists(folder))
            {
                continue;
            }
            // Sorted ordinally so the same set of files always gives the same string, whatever
            // order the folder lists them in.
            foreach (string path in Directory.GetFiles(folder, "*.frpl").OrderBy(static p => p, StringComparer.Ordinal))
            {
                var info = new FileInfo(path);
                // Path, size and last write time per file. A recording rewritten in place changes
                // its size or time, so it is noticed as well as added or removed ones.
                builder.Append(path).Append('|').Append(info.Length).Append('|').Append(info.LastWriteTimeUtc.Ticks).Append('\n');
            }
        }
        return builder.ToString();
    }

    /// Re-reads the folder while the page is on screen, so a recording saved or
    /// replaced on disk shows up without reopening it.
    static void Refresh()
    {
        float now = Frame.UnscaledTime;
        // Checked at most once a second, and never while the page is closed.
        if (!_shown || now < _filesAt)
        {
            return;
        }
        _filesAt = now + 1f;
        // Shown can clear _shown, which ends the checks until the next Build.
        if (!Shown())
        {
            return;
        }
        string current = Files();
        if (current == _files)
        {
            return;
        }
        _files = current;
        _built?.Rebuild();
    }
    static bool Shown()
    {
        if (!_shown)
        {
            return false;
        }
        MainMenuGuiLayer? layer = GuiManager.MainMenuLayer;
        // The page counts as on screen only while the menu's current page is the settings page and
        // that page's object is alive and active in the hierarchy.
        if (layer is { m_currentPageEnum: eCM_MenuPage.SettingsPage } && layer.GetPage(eCM_MenuPage.SettingsPage)?.TryCast<CellMenu.CM_PageSettings>() is { WasCollected: false } page && page.gameObject.activeInHierarchy)
        {
            return true;
        }
        _shown = false;
        return false;
    }

    static void Build(MenuScreen screen)
    {
        UIKitColors.Refresh();
        _shown = true;
        _built = screen;
        _lastBuilt = Frame.UnscaledTime;
        UIText? failure = Replayer.TakeFailure();
        if (failure != null)
        {
            // Same button as the failure a replay reports, so a problem finding
            // its files is diagnosable the same way the rest of them are.
            screen.Toast(failure, NoticeTone.Error, ProblemSeconds, UIText.Key("list.viewlog"), ViewLog);
        }
        string? unusable = Plugin.UnusableFolder;
        if (unusable != null)
        {
            // Cleared so the warning is shown once, not on every rebuild.
            Plugin.UnusableFolder = null;
            screen.Toast(UIText.Key("list.folderunusable", unusable, Plugin.ReplayFolder), NoticeTone.Warn, ProblemSeconds,
                UIText.Key("list.viewlog"), ViewLog);
        }
        List<ReplayEntry> entries = ReplayLibrary.List(Plugin.ReplayFolder, false);
        RundownNames.Learn(entries);

        if (RatingStore.Table != null)
        {
            foreach (ReplayEntry entry in entries)
            {
                // Queues a rating-only read for each finished, already summarised recording that
                // has no stored rating. TryAdd keeps a path from being queued twice, and a path
                // already being read is left to that read. Only paths queued here are marked
                // RatingOnly, so their results do not rebuild the page.
                if (entry.Header != null && entry.Complete
                    && entry.Summary != null // Only a recording already read can feed its rating without making this page read it.
                    && !IsReading(entry.Path) && !RatingStore.Has(entry.Path)
                    && Wanted.TryAdd(entry.Path, entry.Header!))
                {
                    RatingOnly.Add(entry.Path);
                }
            }
        }
        // The unreadable section has no tab once every file reads, so the list goes back to All.
        if (_section == Unreadable && entries.All(static e => e.Header != null))
        {
            _section = 0;
        }
        // A rundown filter that no recording matches any more is dropped, so deleting a rundown's
        // last recording does not leave an empty list.
        if (_rundown != null && entries.All(e => RundownLabel(e) != _rundown))
        {
            _rundown = null;
        }
        List<ReplayEntry> shown = Sorted(entries.Where(e => Shown(e, _section, _rundown))).ToList();
        // A chosen path that is filtered out or gone falls back to the first row. With no rows,
        // nothing is selected and no details are drawn.
        ReplayEntry? selected = shown.FirstOrDefault(e => e.Path == _chosen) ?? shown.FirstOrDefault();
        _chosen = selected?.Path;

        // On a wide screen the room is shared between the two, so the details
        // take their width first and the list the rest.
        screen.FillScreen(1924f);
        Filters(screen, entries);
        float width = screen.RoomAcross(DetailWidth, MinListWidth);
        string sectionName = _section == Unreadable ? _ui.Text("list.oldfiles") : _ui.Text(Sections[_section]);
        string sectionTitle = sectionName + (_rundown == null ? "" : "  ·  " + MenuText.Plain(_rundown));
        var list = screen.AddWindow(UIText.Plain(sectionTitle), width, screen.ToastRoom, true);

        if (_rundownOpen)
        {
            RundownChoices(screen, list, entries);
        }
        else if (shown.Count == 0)
        {
            list.AddRow(UIText.Plain(Dim(_ui.Text(entries.Count > 0 ? "list.nomatch" : "list.empty"))), null, false);
        }
        else
        {
            SortRow(screen, list);
            foreach (ReplayEntry entry in shown)
            {
                list.AddEntry(Entry(entry), () =>
                {
                    _chosen = entry.Path;
                    screen.Rebuild();
                }, ReferenceEquals(entry, selected));
            }
        }

        if (selected != null)
        {
            Details(screen, selected);
        }
        // Taken after drawing, so the next Refresh compares against what this build showed and
        // does not rebuild it again.
        _files = Files();
    }

    static void Filters(MenuScreen screen, IReadOnlyCollection<ReplayEntry> all)
    {
        string Counted(string text, int count)
            => text + "  " + count.ToString(CultureInfo.InvariantCulture);

        // The size of the whole replay folder heads the tabs.
        screen.AddTab(UIText.Plain(_ui.Text("list.total", Bytes(ReplayLibrary.TotalBytes(Plugin.ReplayFolder)))), false, null, true);
        for (int index = 0; index < Sections.Length; index++)
        {
            int section = index;
            // Each count follows the current rundown filter, so it matches what choosing the tab
            // would show.
            screen.AddTab(UIText.Plain(Counted(_ui.Text(Sections[index]), all.Count(e => Shown(e, section, _rundown)))), _section == index, () =>
            {
                _section = section;
                _rundownOpen = false;
                screen.Rebuild();
            }, false);
        }
        string rundownLabel = _rundown == null
            ? _ui.Text("list.allrundowns")
            : RundownMissing(all, _rundown)
                ? Warn(MenuText.Plain(_rundown))
                : MenuText.Plain(_rundown);
        screen.AddTab(UIText.Plain(rundownLabel + (_rundownOpen ? " ^" : " v")), _rundownOpen || _rundown != null, () =>
        {
            _rundownOpen = !_rundownOpen;
            screen.Rebuild();
        }, false);
        int unreadable = all.Count(e => e.Header == null);
        if (unreadable > 0)
        {
            // Kept apart from the filters above, because choosing a rundown or
            // starring has nothing to offer a file the game refuses to open.
            screen.AddTab(UIText.Plain(Counted(_ui.Text("list.oldfiles"), unreadable)), _section == Unreadable, () =>
            {
                _section = Unreadable;
                // Unreadable files have no rundown, so the filter is dropped with the switch.
                _rundown = null;
                _rundownOpen = false;
                screen.Rebuild();
            }, false);
        }
    }

    /// Whether every readable recording of the named rundown is one the game
    /// refuses to play.
    static bool RundownMissing(IEnumerable<ReplayEntry> all, string name) =>
        all.Where(e => e.Header != null && RundownLabel(e) == name).All(e => RundownNames.Refusal(e) != null);

    static void RundownChoices(MenuScreen screen, MenuScreenWindow list, IReadOnlyCollection<ReplayEntry> all)
    {
        // Counts are taken in the current section, except in the unreadable one, which has no
        // rundowns. Choosing a rundown from there returns to All.
        int inSection = _section == Unreadable ? 0 : _section;
        void Row(string? name, string label, bool selected)
        {
            list.AddRow(new[] { label, all.Count(e => Shown(e, inSection, name)).ToString(CultureInfo.InvariantCulture) }, () =>
            {
                _rundown = name;
                _section = inSection;
                _rundownOpen = false;
                screen.Rebuild();
            }, selected);
        }
        list.Columns(new float[] { 85f }, 1);
        Row(null, _ui.Text("list.allrundowns"), _rundown == null);
        string unknown = _ui.Text("list.unknownrundown");
        // Every rundown the library holds, named or not, so choosing one always
        // shows something, and a refused one carries its reason.
        foreach (var group in all.Where(e => e.Header != null).GroupBy(RundownLabel).OrderBy(g => g.Key == unknown).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            // The unknown group sorts last (false orders before true), and the rest sort
            // alphabetically ignoring case.
            string name = group.Key;
            // A group is marked refused only when every recording in it is; the tooltip gives the
            // first one's reason.
            bool refused = group.All(e => RundownNames.Refusal(e) != null);
            Row(name, name == unknown ? Dim(name) : refused ? Warn(MenuText.Plain(name)) : MenuText.Plain(name), _rundown == name);
            if (refused)
            {
                list.Tooltip(UIText.Plain(name), UIText.Plain(RundownNames.Refusal(group.First()) ?? name));
            }
        }
    }

    /// Until you pick another column, newest first - and that is how it begins.
    static void SortRow(MenuScreen screen, MenuScreenWindow list)
    {
        list.Columns(Columns);
        UIText[] texts = new UIText[SortChoices.Length];
        // Stays at -1 if the current sort is not a header choice, so no header is marked.
        int current = -1;
        for (int index = 0; index < SortChoices.Length; index++)
        {
            bool active = SortChoices[index] == _sort;
            if (active)
            {
                current = index;
            }
            texts[index] = active ? UIText.Plain(_ui.Text(SortKeys[index]) + (_descending ? " v" : " ^")) : UIText.Key(SortKeys[index]);
        }
        list.AddHeader(column => Sort(screen, SortChoices[column]), current, texts);
        // A zero or negative setting means no disk limit, and the tooltip then leaves the limit
        // out.
        int limit = System.Math.Max(0, Plugin.DiskLimitMb.Value);
        list.Tooltip(UIText.Key("list.title"), limit > 0 ? UIText.Key("list.keeplimit", ReplayLibrary.Keep, limit) : UIText.Key("list.keep", ReplayLibrary.Keep));
    }

    internal static string RundownLabel(ReplayEntry e) => RundownNames.Name(e) ?? _ui.Text("list.unknownrundown");
    internal static string Say(string key, params object[] args) => _ui.Text(key, args);
    static string Dim(string text) => UIKitColors.Tint(text, UIKitColors.Faded(UIKitColors.MenuText, 0.55f));
    static string Value(string text) => UIKitColors.Tint(text, UIKitColors.MenuText);
    static string Alert(string text) => UIKitColors.Tint(text, UIKitColors.Alert);
    static string Warn(string text) => UIKitColors.Tint(text, UIKitColors.Warn);

    /// <summary>
    /// Not cleared covers everything but Success, including Left and runs with no outcome. The
    /// unreadable section ignores the rundown filter.
    /// </summary>
    static bool Shown(ReplayEntry e, int section, string? rundown) => section switch
    {
        Unreadable => e.Header == null,
        _ => e.Header != null
            && (rundown == null || RundownLabel(e) == rundown)
            && section switch
        {
            1 => e.Starred,
            2 => e.Outcome == ForgeReplay.Outcome.Success,
            3 => e.Outcome != ForgeReplay.Outcome.Success,
            _ => true,
        },
    };

    static IEnumerable<ReplayEntry> Sorted(IEnumerable<ReplayEntry> entries)
    {
        // Materialised once because it is filtered twice below.
        var all = entries.ToList();
        // Unreadable recordings have no rundown, length or date of their own,
        // so they always go last rather than competing with real ones.
        var readable = all.Where(e => e.Header != null);
        var ordered = (_sort switch
        {
            1 => _descending ? readable.OrderByDescending(e => RundownLabel(e)) : readable.OrderBy(e => RundownLabel(e)),
            4 => _descending ? readable.OrderByDescending(e => e.DurationMs) : readable.OrderBy(e => e.DurationMs),
            5 => _descending ? readable.OrderByDescending(e => (int)e.Outcome) : readable.OrderBy(e => (int)e.Outcome),
            _ => _descending ? readable.OrderByDescending(e => e.Start) : readable.OrderBy(e => e.Start),
        });
        // Ties in rundown, length or result are broken newest first, whatever the direction.
        if (_sort != StartColumn)
        {
            ordered = ordered.ThenByDescending(e => e.Start);
        }
        // Unreadable ones follow, newest first in either direction.
        return ordered.Concat(all.Where(e => e.Header == null).OrderByDescending(e => e.Start));
    }

    static void Sort(MenuScreen screen, int column)
    {
        if (column == _sort)
        {
            _descending = !_descending;
        }
        else
        {
            _sort = column;
            // A new column starts descending only for the start time. The others start ascending,
            // so a first click on Length lists the shortest first.
            _descending = column == StartColumn;
        }
        screen.Rebuild();
    }

    static List<MenuScreenWindow.MenuLine> Entry(ReplayEntry e)
    {
        string star = e.Starred ? Extra(_ui.Text("list.starmark")) + " " : "";
        if (e.Header == null)
        {
            // One column names the recording and the last carries the status,
            // so the row says what reading it failed means.
            return new()
            {
                new(new[] { star + Dim(Path.GetFileNameWithoutExtension(e.Path)), "", "", Alert(_ui.Text(ShortKey(e))) }, Columns, NoRight),
                new(new[] { "", When(e) }, Columns, NoRight),
            };
        }
        string who = e.Header.Players.Count <= 1 ? _ui.Text("list.solo") : _ui.Text("list.people", e.Header.Players.Count);
        if (RundownNames.Refusal(e) != null)
        {
            // Unavailable content still names every cell, so the row reads as
            // content the game refuses to show rather than a missing table.
            return new()
            {
                new(new[] { star + Dim(LevelName(e)), Dim(When(e)), Dim(Duration(e)), Warn(_ui.Text("list.unavailable")) }, Columns, NoRight),
                new(new[] { Dim(who), Dim(Counts(e)) }, Columns, NoRight),
            };
        }
        return new()
        {
            new(new[] { star + LevelName(e), When(e), Duration(e), Outcome(e) }, Columns, NoRight),
            new(new[] { Dim(who), Counts(e) }, Columns, NoRight),
        };
    }

    static string Grade(ReplayEntry e, int slot)
    {
        RatingTable? table = RatingStore.Table;
        if (table == null)
        {
            return Dim("—");
        }
        MemberRating[]? members = RatingStore.OfRecording(e.Path);
        // A negative grade means too few dimensions and is shown as a dash, like a missing rating.
        if (members == null || members[slot] is not { Grade: >= 0 } rating)
        {
            return Dim("—");
        }
        return Value(table.Grades[rating.Grade].Name);
    }

    static void RatingText(MenuScreenWindow details, ReplayEntry e)
    {
        ReplayHeader? header = e.Header;
        RatingTable? table = RatingStore.Table;
        MemberRating[]? members = RatingStore.OfRecording(e.Path);
        if (header == null || table == null || members == null)
        {
            return;
        }

        details.Columns(new[] { 20f, 30f, 40f, 50f, 60f, 70f, 80f }, 1, 2, 3, 4, 5, 6);
        var header2 = new List<UIText> { UIText.Key("list.rating") };
        foreach (string dimension in RatingMetrics.Dimensions)
        {
            header2.Add(UIText.Key("rating.dim." + dimension));
        }
        header2.Add(UIText.Key("rating.total"));
        details.AddHeader(header2.ToArray());
        details.Tooltip(UIText.Key("list.rating"), UIText.Key("rating.legend"));

        // Four slots, matching the members array; an empty slot gets no row.
        for (int slot = 0; slot < 4; slot++)
        {
            MemberRating rating = members[slot];
            if (rating == null)
            {
                continue;
            }
            var cells = new List<string> { SlotName(header, null, slot) };
            foreach (DimensionScore dimension in rating.Dimensions)
            {
                if (dimension.Score is not double score)
                {
                    cells.Add(Dim("—"));
                    continue;
                }
                // Shown scaled by 100 and rounded, so 0.734 shows as 73.
                string value = ((int)Math.Round(score * 100)).ToString(CultureInfo.InvariantCulture);
                cells.Add(dimension.Estimated ? Warn(_ui.Text("estimate", value)) : Value(value));
            }
            string total = rating.Grade < 0
                ? Dim(_ui.Text("rating.fewdims"))
                : Value(table.Grades[rating.Grade].Name + (rating.Score is double s ? "  " + ((int)Math.Round(s * 100)).ToString(CultureInfo.InvariantCulture) : ""));
            cells.Add(total);
            details.AddRow(cells.ToArray());
        }
    }

    /// <summary>
    /// Converting outranks a conversion error, which outranks plain damage. Unplayable gives its
    /// reasons in the same order.
    /// </summary>
    static string ShortKey(ReplayEntry e) => e.Converting ? "short.converting" : e.ConversionError != null ? "short.conversionfailed" : "short.damaged";

    static string When(ReplayEntry e) => e.Start == default ? Dim("—") : Day(e.Start);

    /// Date first, then the time, because a list that is ordered by time alone
    /// cannot say an 18:40 recording is from yesterday rather than a few hours
    /// ago.
    static string Day(DateTime at)
    {
        string time = at.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Counted in calendar days, not 24-hour spans: 23:50 seen at 00:10 the next day is already
        // yesterday. A future date gives a negative count and falls to the month-day form.
        int days = (DateTime.Now.Date - at.Date).Days;
        return days switch
        {
            0 => _ui.Text("list.today", time),
            1 => _ui.Text("list.yesterday", time),
            _ => at.ToString("MM-dd", CultureInfo.InvariantCulture) + " " + time,
        };
    }

    static string Counts(ReplayEntry e)
    {
        if (e.Summary == null || e.Header == null)
        {
            return Dim("—");
        }
        int kills = 0;
        int downs = 0;
        // A client has no record of kills enemies did not damage it for. When
        // everyone else is still there that is the mod's partial record, not a
        // stylish run with nothing worth counting.
        bool partial = !e.Header.RecorderIsHost && e.Header.Players.Count > 1;
        if (partial)
        {
            if (!Totals.TryGetValue(e.Path, out var total))
            {
                // The path is taken out of RatingOnly so that the result of this read rebuilds the
                // page. Otherwise PollSummaries would treat it as a rating-only read and the row
                // would keep its dash. TryAdd leaves an already queued path where it is.
                RatingOnly.Remove(e.Path);
                Wanted.TryAdd(e.Path, e.Header!);
                return Dim("—");
            }
            (kills, downs) = total;
        }
        else
        {
            foreach (PlayerStats stats in e.Summary.Players)
            {
                kills += stats.Kills;
                downs += stats.Downs;
            }
        }
        string value = kills.ToString(CultureInfo.InvariantCulture);
        // The estimate mark is added only when there are kills to qualify; zero stays plain.
        if (partial && kills > 0)
        {
            value = Warn(_ui.Text("estimate", value));
        }
        return _ui.Text("list.counts", value, downs.ToString(CultureInfo.InvariantCulture));
    }

    static string Duration(ReplayEntry e) => e.Header == null ? Dim("—") : TimelineMath.Clock(e.DurationMs);

    /// <summary>
    /// With no outcome, a complete recording shows none and an incomplete one shows that it was
    /// unfinished.
    /// </summary>
    static string Outcome(ReplayEntry e) => e.Header == null ? Dim(_ui.Text("list.unreadable")) : e.Outcome switch
    {
        ForgeReplay.Outcome.Success => _ui.Text("list.success"),
        ForgeReplay.Outcome.Failed => Alert(_ui.Text("list.failed")),
        ForgeReplay.Outcome.Left => Dim(_ui.Text("list.left")),
        _ => e.Complete ? Dim(_ui.Text("list.none")) : Warn(_ui.Text("list.unfinished")),
    };

    static void Details(MenuScreen screen, ReplayEntry e)
    {
        // One page of the details at a time plus the actions, so nothing can push
        // the Play button off the bottom of the window.
        MenuScreenWindow details = screen.AddWindow(UIText.Plain(LevelName(e) + "  " + (e.Header == null ? Alert(_ui.Text(ShortKey(e))) : Outcome(e))), DetailWidth, UnderDetails, true);
        // Computed once and used both as the disabled Play button's reason and to choose which
        // Play button is added.
        string? blocked = Unplayable(e);
        if (e.Header == null)
        {
            // Two rows: this is the whole description of a recording that
            // cannot be shown.
            details.AddField(UIText.Key("list.start"), When(e), 38f);
            details.AddField(UIText.Key("list.size"), Size(e.Path), 38f);
        }
        else
        {
            if (_page != 0)
            {
                details.AddRow(UIText.Plain(Extra(_ui.Text("list.back")) + "   " + Dim(_ui.Text(_page == 1 ? "list.estimates" : "list.pagefile"))), () =>
                {
                    _page = 0;
                    screen.Rebuild();
                });
            }
            if (_page == 0)
            {
                RunPage(details, e);
            }
            else if (_page == 1)
            {
                Estimates(details, e);
                RatingText(details, e);
            }
            else
            {
                // The file, who was in it, what will be left out.
                FilePage(details, e);
            }
        }
        details.Buttons(new[] { 1.25f, 1f, 1f });
        if (e.Header == null)
        {
            // An unreadable file still gets a Play button that does nothing, so its tooltip can
            // say why.
            details.AddButton(UIText.Key("list.play"), () => { }, true, 0, false, UIText.Plain(blocked));
            details.AddButton(UIText.Key("list.folder"), () => Reveal(e.Path), false, 1);
            DeleteButton(screen, details, e, 2);
            return;
        }
        // True when nothing blocks Play.
        bool playable = blocked == null;
        if (playable && OthersInLobby())
        {
            // Confirmed, because playing means leaving the lobby the others are
            // still in.
            details.AddConfirmButton("play:" + e.Path, UIText.Key("list.play"), UIText.Key("list.leaveplay"), UIText.Key("list.cancel"), () => Choose(e), true, 0);
        }
        else
        {
            details.AddButton(UIText.Key("list.play"), () => Choose(e), true, 0, playable, blocked == null ? null : UIText.Plain(blocked));
        }
        details.AddButton(UIText.Key(e.Starred ? "list.unstar" : "list.dostar"), () => Star(screen, e), false, 1);
        details.AddButton(UIText.Plain(_ui.Text("list.more") + (_more ? " ^" : " v")), () =>
        {
            _more = !_more;
            screen.Rebuild();
        }, false, 2);
        // Everything below appears only once More is open, with the buttons alternating between
        // the second and third columns.
        if (!_more)
        {
            return;
        }
        details.AddButton(UIText.Key("list.estimates"), () =>
        {
            _page = 1;
            screen.Rebuild();
        }, false, 1);
        details.AddButton(UIText.Key("list.pagefile"), () =>
        {
            _page = 2;
            screen.Rebuild();
        }, false, 2);
        details.AddButton(UIText.Key("list.export"), () => Export(screen, e), false, 1);
        details.AddButton(UIText.Key("list.folder"), () => Reveal(e.Path), false, 2);
        DeleteButton(screen, details, e, 1);
    }

    /// The confirmation stays on the same button, so the prompt never appears in
    /// a place that was not pressed.
    static void DeleteButton(MenuScreen screen, MenuScreenWindow details, ReplayEntry e, int column)
        => details.AddConfirmButton("delete:" + e.Path, UIText.Key("list.delete"), UIText.Key("list.deleteconfirm"), UIText.Key("list.cancel"), () => Delete(screen, e), false, column);

    /// What the recording is of: date, length, who recorded it, the team and
    /// what each of them did, and the run's fiercest wave and danger.
    static void RunPage(MenuScreenWindow details, ReplayEntry e)
    {
        void Line(string key, string value) => details.AddField(UIText.Key(key), value, 38f);
        string host = string.IsNullOrEmpty(e.Header!.RecorderName)
            ? Dim("—")
            : PlayerName.Rich(e.Header!.RecorderName) + "  " + Dim(_ui.Text(e.Header!.RecorderIsHost ? "list.host" : "list.client"));
        details.Columns(new[] { 34f, 56f });
        details.AddRow(new[] { When(e), Duration(e), host });

        Players(details, e);
        RunReport? report = Summary(e)?.Report;
        if (report != null)
        {
            // A negative index means the run had no fiercest wave.
            WaveStat? fiercest = report.FiercestWave >= 0 ? report.Waves[report.FiercestWave] : null;
            // The wave's length is shown in whole seconds: 60000 to 95400 ms shows as 35.
            Line("sum.fiercest", fiercest == null ? Dim("—") : _ui.Text("sum.wavetext", TimelineMath.Clock(fiercest.StartMs), fiercest.Spawned, (int)MathF.Round((fiercest.EndMs - fiercest.StartMs) / 1000f)));
            Line("sum.danger", report.Danger(out uint neglected, out int left) ? _ui.Text("sum.dangertext", left, TimelineMath.Clock(neglected)) : Dim("—"));
        }
    }

    /// Where the recording is, what it was recorded on, how much of it there
    /// was, and what will not be reproduced.
    static void FilePage(MenuScreenWindow details, ReplayEntry e)
    {
        ReplayHeader header = e.Header!;
        details.AddField(UIText.Key("list.size"), Size(e.Path), 38f);
        // A different build's coordinates are not this game's, so playback of one
        // is approximate; said, because the recording itself does not.
        details.AddField(UIText.Key("list.build"), header.GameRevision.ToString(CultureInfo.InvariantCulture)
            + (header.GameRevision == Version.Revision ? "" : "  " + Warn(_ui.Text("list.thisbuild", Version.Revision))), 38f);
        Analysis? analysis = Summary(e);
        // File health comes from the recording's own summary, so it shows before the file has been
        // read. Skipped events count as 0 until then.
        RecordingHealth? health = e.Summary?.Health;
        if (health != null)
        {
            details.AddParagraph(UIText.Plain(_ui.Text("sum.complete") + ": " + _ui.Text("sum.completetext",
                health.LostSamples, health.LostEvents, health.HookFailures, health.MaxQueue, health.Hitches,
                health.Percentile(0.5).ToString("0", CultureInfo.InvariantCulture),
                health.Percentile(0.95).ToString("0", CultureInfo.InvariantCulture),
                analysis?.Report?.SkippedEvents ?? 0)));
        }
        string? failure = analysis?.ReportFailure;
        if (failure != null)
        {
            details.AddParagraph(UIText.Plain(_ui.Text("sum.reportfailtext", failure)));
        }
        Content(details, header);
        Mods(details, header);
    }

    static void Export(MenuScreen screen, ReplayEntry entry)
    {
        Analysis? analysis = Summary(entry);
        if (analysis == null)
        {
            // Summary has just started a read if none was running, so this says either to wait or
            // that reading failed.
            screen.Toast(UIText.Key(IsReading(entry.Path) ? "list.reading" : "export.failed"), NoticeTone.Warn, DoneSeconds);
            return;
        }
        try
        {
            string path = Path.GetFullPath(Write(entry, analysis));
            Reveal(path);
            screen.Toast(UIText.Key("export.done", path), NoticeTone.Success, DoneSeconds);
        }
        catch (Exception e)
        {
            Plugin.Logger.Error("Exporting the statistics of " + entry.Path + " failed: " + e);
            // The notice opens the log rather than naming it, so the line says
            // where to look.
            screen.Toast(UIText.Key("export.failed"), NoticeTone.Error, ProblemSeconds, UIText.Key("list.viewlog"), ViewLog);
        }
    }

    static string Write(ReplayEntry entry, Analysis analysis)
    {
        string path = StatsExport.PathOf(entry.Path);
        // Highlights' boss flag is resolved here (not in the pure StatsExport)
        // because it needs the live Replayer binding.
        Store.WriteText(path, StatsExport.Json(analysis, entry.Header!, entry.DurationMs, Highlights.Pick(analysis, Replayer.Boss), entry.Summary));
        return path;
    }

    /// Exports a recording's statistics for a command, through the same
    /// analysis and destination the page's own export uses.
    /// <paramref name="reveal"/> also selects the produced file in the file
    /// manager. Returns a line saying what happened; a recording that is still
    /// being read asks to be asked again.
    internal static string ExportStats(ReplayEntry e, bool reveal = false)
    {
        // Counts as use of the page, so the read it starts is not released as idle. Collects a read
        // that finished since the last tick, so a repeated call can find its result.
        _lastBuilt = Frame.UnscaledTime;
        PollSummaries();
        Analysis? analysis = Summary(e);
        if (analysis == null)
        {
            // A path with an entry but no analysis failed to read; a path without an entry is
            // still being read.
            return Summaries.ContainsKey(e.Path)
                ? "export failed: " + Path.GetFileName(e.Path) + " cannot be read"
                : "reading " + Path.GetFileName(e.Path) + ", ask again";
        }
        try
        {
            string path = Write(e, analysis);
            if (reveal)
            {
                Reveal(path);
            }
            return "exported " + Path.GetFullPath(path) + " bytes=" + new FileInfo(path).Length;
        }
        catch (Exception ex)
        {
            Plugin.Logger.Error("Exporting the statistics of " + e.Path + " failed: " + ex.Message);
            return "export failed: " + ex.Message;
        }
    }

    static void Delete(MenuScreen screen, ReplayEntry entry)
    {
        // The one in progress belongs to the game.
        if (string.Equals(entry.Path, Session.FilePath, StringComparison.OrdinalIgnoreCase))
        {
            screen.Toast(UIText.Key("delete.recording"), NoticeTone.Warn, 4f);
            return;
        }
        try
        {
            ReplayLibrary.Delete(entry.Path);
            if (_chosen == entry.Path)
            {
                _chosen = null;
            }
            Forget(entry.Path);
        }
        catch (Exception e)
        {
            Plugin.Logger.Error("Deleting " + entry.Path + " failed: " + e);
            screen.Toast(UIText.Key("delete.failed"), NoticeTone.Error, ProblemSeconds, UIText.Key("list.viewlog"), ViewLog);
        }
        // Rebuilt even after a failure, so the list shows what is on disk.
        screen.Rebuild();
    }

    static void Reveal(string path)
    {
        string full = Path.GetFullPath(path);
        try
        {
            // explorer.exe with this flag selects the file in its folder, where
            // Process.Start on the file shell-executes the .frpl instead (there
            // is no file association for it, which ends in "no program is
            // associated with this file" rather than anything being shown).
            Process.Start("explorer.exe", "/select,\"" + full + "\"");
        }
        catch (Exception e)
        {
            Plugin.Logger.Error("Selecting " + full + " in the file manager failed: " + e.Message);
            // Falls back to opening the folder through a file URI, which selects nothing.
            UnityEngine.Application.OpenURL(new Uri(Path.GetDirectoryName(full)!).AbsoluteUri);
        }
    }

    static void ViewLog() => Reveal(Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log"));

    static string Size(string path)
    {
        try
        {
            return Bytes(new FileInfo(path).Length);
        }
        catch (Exception)
        {
            return "—";
        }
    }

    static string Bytes(long bytes)
    {
        // Below 1 MiB the size is in whole KB, from there in MB with one decimal: 512000 bytes is
        // 500 KB, 1572864 is 1.5 MB.
        if (bytes < 1_048_576)
        {
            return (bytes / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB";
        }
        return (bytes / 1_048_576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
    }

    static void Players(MenuScreenWindow details, ReplayEntry e)
    {
        string Whole(float value) => ((int)MathF.Round(value)).ToString(CultureInfo.InvariantCulture);

        // Whose damage is known without reading the file: a host has it all, and
        // a client has their own; the rest is shown as "—" rather than a 0 that
        // says there was none.
        ReplayHeader header = e.Header!;
        Analysis? analysis = Summary(e);
        List<int> slots = Slots(header, analysis);
        details.Columns(new[] { 32f, 51f, 68f, 84f }, 1, 2, 3, 4);

        // Whether anything on the page is an estimate.
        var rows = new List<string[]>();
        bool guessed = false;
        int killSum = 0;
        int downSum = 0;
        float damageSum = 0f;
        // The team totals sum the read analysis, or the recording's own summary
        // until it is there.
        PlayerStats[]? team = analysis?.Players ?? e.Summary?.Players;
        foreach (int slot in slots)
        {
            // Team totals are summed only over slots that the source covers.
            if (team != null && slot < team.Length)
            {
                PlayerStats settled = team[slot];
                killSum += settled.Kills;
                downSum += settled.Downs;
                damageSum += settled.BulletDamage + settled.MeleeDamage + settled.ExplosionDamage;
            }
            if (analysis == null)
            {
                // Not read yet, but the recording may still have its own finished summary.
                if (e.Summary is { } s2 && slot < s2.Players.Length && IsReading(e.Path))
                {
                    PlayerStats stats = s2.Players[slot];
                    // A host sees the whole team's damage even before the file
                    // has been read; a client sees only its own row.
                    string? kills = header.RecorderIsHost || header.Players.Count == 1 ? stats.Kills.ToString(CultureInfo.InvariantCulture) : null;
                    // Damage is shown for every slot of a host, or for a client's own slot only.
                    string? damage = header.RecorderIsHost || slot == header.RecorderSlot ? Whole(stats.BulletDamage + stats.MeleeDamage + stats.ExplosionDamage) : null;
                    rows.Add(new[] { SlotName(header, analysis, slot), damage ?? Dim("—"), kills ?? Dim("—"), Whole(stats.Downs), Grade(e, slot) });
                }
                else
                {
                    rows.Add(new[] { SlotName(header, analysis, slot), Dim("—"), Dim("—"), Dim("—"), Grade(e, slot) });
                }
            }
            else
            {
                PlayerStats stats = analysis.Players[slot];
                string Settled(StatRow row)
                {
                    StatCell cell = ReplayFeed.Cell(row, stats, analysis, slot, 0f);
                    // Any estimated cell sets the mark on the team header.
                    guessed |= cell.Quality == StatQuality.Estimate;
                    return Cell(cell);
                }

                rows.Add(new[] { SlotName(header, analysis, slot), Settled(StatRow.Damage), Settled(StatRow.Kills), Settled(StatRow.Downs), Grade(e, slot) });
            }
        }
        details.AddHeader(UIText.Plain(_ui.Text("list.team") + (guessed ? "  (i)" : "")), UIText.Key("list.damage"), UIText.Key("stats.kills"), UIText.Key("stats.downs"), UIText.Key("list.rating"));
        if (guessed)
        {
            details.Tooltip(UIText.Key("list.team"), UIText.Plain(EstimateWhy(guessedKills: true, guessedRest: false)));
        }
        foreach (string[] row in rows)
        {
            details.AddRow(row);
        }
        string teamDamage = analysis != null
            ? Cell(ReplayFeed.TeamDamage(analysis.Players, analysis, slots))
            : header.RecorderIsHost ? Whole(damageSum) : Dim("—");
        // The team row appears only with more than one slot.
        if (team != null && slots.Count > 1)
        {
            details.AddRow(new[] { Dim(_ui.Text("sum.team")), teamDamage, killSum.ToString(CultureInfo.InvariantCulture), downSum.ToString(CultureInfo.InvariantCulture), "" });
        }
        if (analysis == null && IsReading(e.Path))
        {
            details.AddRow(UIText.Plain(Dim(_ui.Text("list.reading"))));
        }
    }

    static List<int> Slots(ReplayHeader header, Analysis? analysis)
    {
        var slots = new List<int>();
        for (int slot = 0; slot < 4; slot++)
        {
            if (ReplayFeed.EverHeld(slot, header.Players, analysis?.Presence ?? NoPresence))
            {
                slots.Add(slot);
            }
        }
        return slots;
    }

    /// Name only, plain, in the slot's own colour.
    static string SlotName(ReplayHeader header, Analysis? analysis, int slot)
        => UIKitColors.Tint(MenuText.Plain(PlayerName.Plain(ReplayFeed.Holder(slot, uint.MaxValue, header.Players, analysis?.Presence ?? NoPresence, _ui.Text("player.slot", slot + 1)).Name)), ReplayScreen.SlotColour(slot));

    static void Estimates(MenuScreenWindow details, ReplayEntry e)
    {
        ReplayHeader header = e.Header!;
        Analysis? analysis = Summary(e);
        if (analysis == null)
        {
            details.AddRow(UIText.Plain(Dim(_ui.Text(IsReading(e.Path) ? "list.reading" : "list.unreadable"))));
            return;
        }
        List<int> slots = Slots(header, analysis);
        if (slots.Count == 0)
        {
            return;
        }

        bool estimated = false;
        float full = ReplayScreen.FullHealth();
        var rows = new List<string[]>();
        foreach (StatRow row in ReplayFeed.InferredRows)
        {
            var cells = new string[slots.Count + 1];
            cells[0] = _ui.Text(ReplayFeed.Key(row));
            for (int position = 0; position < slots.Count; position++)
            {
                StatCell cell = ReplayFeed.Cell(row, analysis.Players[slots[position]], analysis, slots[position], full);
                estimated |= cell.Quality == StatQuality.Estimate;
                cells[position + 1] = Cell(cell);
            }
            rows.Add(cells);
        }

        var widths = new float[slots.Count];
        var indices = new int[slots.Count];
        for (int position = 0; position < slots.Count; position++)
        {
            // Column positions spread from 32 to just under 100; with three slots they are 32,
            // 54.7 and 77.3.
            widths[position] = 32f + 68f * position / slots.Count;
            indices[position] = position + 1;
        }
        details.Columns(widths, indices);
        var heads = new UIText[slots.Count + 1];
        heads[0] = UIText.Plain(estimated ? "(i)" : " ");
        for (int position = 0; position < slots.Count; position++)
        {
            heads[position + 1] = UIText.Plain(SlotName(header, analysis, slots[position]));
        }
        details.AddHeader(heads);
        if (estimated)
        {
            details.Tooltip(UIText.Key("list.estimates"), UIText.Plain(EstimateWhy(guessedKills: false, guessedRest: true)));
        }
        foreach (string[] row in rows)
        {
            details.AddRow(row);
        }
    }

    /// (i)'s explanation: why kills are estimated, why the rest is, both, or
    /// nothing when no estimate was made.
    internal static string EstimateWhy(bool guessedKills, bool guessedRest) => (guessedKills, guessedRest) switch
    {
        (true, true) => _ui.Text("estimate.client") + "\n" + _ui.Text("estimate.nearby"),
        (true, false) => _ui.Text("estimate.client"),
        (false, true) => _ui.Text("estimate.nearby"),
        _ => "",
    };

    static string Cell(StatCell cell) => cell.Quality switch
    {
        StatQuality.Estimate => Warn(_ui.Text("estimate", cell.Text)),
        StatQuality.Empty => Dim(cell.Text),
        _ => Value(cell.Text),
    };

    /// Reads a summary of the file's totals, without blocking the page. Returns
    /// null while it is being read; the page rebuilds once one is there.
    static Analysis? Summary(ReplayEntry e)
    {
        if (Summaries.TryGetValue(e.Path, out Analysis? analysis))
        {
            // This is also reached for a failed read, whose entry is null. That entry counts as
            // recent and returns null without a new read.
            Touch(e.Path);
            return analysis;
        }
        // Asking for another recording replaces the read in flight, because StartRead stops it
        // first. Asking again for the same one while it runs does not restart it.
        if (_reading?.Path != e.Path)
        {
            StartRead(e.Path, e.Header, true, e.Complete);
        }
        return null;
    }

    static bool IsReading(string path) => _reading?.Path == path;

    static void StartRead(string path, ReplayHeader? header, bool keep, bool complete = true)
    {
        // At most one read exists at any time; the previous one, kept or rating-only, is
        // cancelled.
        Stop();
        try
        {
            // Cancelled when the read is replaced or released, so a full read of
            // a long file does not run on after the page has let it go.
            var cancellation = new CancellationTokenSource();
            _reading = new()
            {
                Path = path,
                Keep = keep,
                Complete = complete,
                Header = header,
                Cancel = cancellation,
                Task = Replayer.Analyse(path, header, cancellation.Token),
            };
        }
        catch (Exception e)
        {
            Plugin.Logger.Error("The recording " + Path.GetFileName(path) + " could not be read for its details: " + e.Message);
            // This uses the same null marker as a faulted read, so a read that cannot even begin
            // is not retried on every rebuild.
            Summaries[path] = null!; // present, with nothing to show
        }
    }

    static void Stop()
    {
        if (_reading == null)
        {
            return;
        }
        _reading.Cancel.Cancel();
        _reading = null;
    }

    /// Kept to the last few so the detail pages opened are free to reopen, while
    /// the list's own totals stay cheap.
    static void Touch(string path)
    {
        // Least recently used order, oldest first. With KeptReads at 3, touching A, B, C and then
        // D drops A's summary. Totals are not affected.
        Recent.Remove(path);
        Recent.Add(path);
        while (Recent.Count > KeptReads)
        {
            Summaries.Remove(Recent[0]);
            Recent.RemoveAt(0);
        }
    }

    /// Called on deletion, so nothing is kept for a file that is no longer
    /// there under that name.
    static void Forget(string path)
    {
        // A read still running for the deleted file is cancelled, so its result cannot put the
        // path back.
        if (_reading?.Path == path)
        {
            Stop();
        }
        Summaries.Remove(path);
        Recent.Remove(path);
        Totals.Remove(path);
        Wanted.Remove(path);
        RatingOnly.Remove(path);
    }

    /// The file under a new path: the result follows it rather than being read
    /// again under a name that was just taken away.
    static void Moved(string from, string to)
    {
        // A read under the old path is cancelled rather than moved, because its result would land
        // under a name that no longer exists.
        if (_reading?.Path == from)
        {
            Stop();
        }
        if (Summaries.Remove(from, out Analysis? summary))
        {
            Summaries[to] = summary;
            // Recent changes only when a summary moved, so the order of kept reads stays in step
            // with Summaries.
            Recent.Remove(from);
            Recent.Add(to);
        }
        if (Totals.Remove(from, out var total))
        {
            Totals[to] = total;
        }
        // Queued reads are dropped rather than moved; Counts queues the new path again when its
        // row needs one.
        Wanted.Remove(from);
        RatingOnly.Remove(from);
    }

    /// A period of inactivity gives the summaries back, since the page can
    /// rebuild them from disk a moment later. The in-flight read is part of
    /// that release - it belongs to this page.
    static void Release()
    {
        Stop();
        Summaries.Clear();
        Recent.Clear();
        // Totals are left alone: they are small and let the list keep its partial counts after a
        // release.
        Wanted.Clear();
        RatingOnly.Clear();
    }

    static void PollSummaries()
    {
        // Released while a replay cannot be started from here, or once the page
        // has not been built for a while.
        if ((_reading != null || Summaries.Count > 0 || Wanted.Count > 0)
            && (!CanStart() || Frame.UnscaledTime - _lastBuilt > IdleReleaseSeconds))
        {
            Release();
        }
        if (_reading == null)
        {
            // One read at a time: the next queued path is taken only after the last result has
            // been collected, and none while a replay is starting. The path leaves the queue when
            // its read starts, and comes back only if Counts or Build queue it again.
            if (Wanted.Count > 0 && !Replayer.Starting)
            {
                (string path, ReplayHeader header) = Wanted.First();
                Wanted.Remove(path);
                StartRead(path, header, false);
            }
            else if (Wanted.Count == 0)
            {
                // Ratings are flushed only once the queue is empty and no read is in flight.
                RatingStore.Flush();
            }
            return;
        }
        Reading reading = _reading;
        if (!reading.Task.IsCompleted)
        {
            return;
        }
        // Cleared before the result is looked at, so the next tick can start another read whatever
        // happens below.
        _reading = null;
        if (reading.Task.IsCanceled)
        {
            // Replaced by another read or released; never a failed recording.
            return;
        }
        if (reading.Task.IsFaulted)
        {
            Plugin.Logger.Error("The recording " + Path.GetFileName(reading.Path) + " could not be read for its details: " + reading.Task.Exception?.GetBaseException().Message);
            // A null entry marks a failed read. Summary finds the key and returns null without
            // reading again, and ExportStats tells a failure from a read in progress by whether
            // the key is there. The entry stays until Release, Forget or Touch's eviction removes
            // it.
            Summaries[reading.Path] = null!;
            RatingStore.Skip(reading.Path);
            _built?.Rebuild();
            return;
        }
        Analysis analysis = reading.Task.Result;
        int kills = 0;
        int downs = 0;
        foreach (PlayerStats stats in analysis.Players)
        {
            kills += stats.Kills;
            downs += stats.Downs;
        }
        // Totals are kept for every finished read, rating-only or not, and survive Release. So a
        // list row's partial count needs reading once per path; only Forget and Moved drop or move
        // them.
        Totals[reading.Path] = (kills, downs);
        // Only a recording that finished is rated. Build queues only complete ones, and a read
        // opened from the page passes the entry's own flag.
        if (reading.Complete)
        {
            RatingStore.Record(reading.Path, reading.Header!, analysis);
        }
        // A rating-only read is not kept, so the kept summaries stay those of pages the player
        // opened.
        if (reading.Keep)
        {
            Summaries[reading.Path] = analysis;
            Touch(reading.Path);
        }
        // Rebuilding for a rating-only read would re-open this recording again
        // for its row, turning one grade computation per poll into an unbounded
        // read-and-rebuild chain over the whole backlog.
        if (reading.Keep || !RatingOnly.Remove(reading.Path))
        {
            _built?.Rebuild();
        }
    }

    /// The rundown's name, and the internal code behind it where there is one,
    /// since two rundowns can share a name.
    internal static string LevelName(ReplayEntry e)
    {
        string label = MenuText.Plain(RundownLabel(e));
        string? code = RundownNames.Code(e);
        return label + (code != null ? " · " + code : "");
    }

    /// Opens this page's list at a named section, rundown, file and details page.
    internal static void Show(int section, string rundown, string file, int page)
    {
        _section = section;
        // An empty rundown means all rundowns, and an empty file keeps the current choice.
        _rundown = rundown.Length > 0 ? rundown : null;
        _page = page;
        if (file.Length > 0)
        {
            // Matched on file name alone, so a file in the starred folder is found too; no match
            // keeps the current choice.
            _chosen = ReplayLibrary.List(Plugin.ReplayFolder, false).FirstOrDefault(e => Path.GetFileName(e.Path) == file)?.Path ?? _chosen;
        }
        _built?.Rebuild();
    }

    static void Star(MenuScreen screen, ReplayEntry entry)
    {
        try
        {
            string? path = ReplayShelf.Star(entry, !entry.Starred, Plugin.ReplayFolder, Session.FilePath);
            // Without a new path, the cached results and the selection stay under the old one.
            if (path != null)
            {
                _chosen = path; // follow the file to its new folder, which is what was chosen
                Moved(entry.Path, path);
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.Error("Starring " + entry.Path + " failed: " + e);
            screen.Toast(UIText.Key("star.failed"), NoticeTone.Error, ProblemSeconds, UIText.Key("list.viewlog"), ViewLog);
        }
        screen.Rebuild();
    }

    /// Why the button is disabled, or null when it can be pressed - so the
    /// answer is computed when the page is drawn and the page says why.
    static string? Unplayable(ReplayEntry e)
    {
        if (e.Header == null)
        {
            return e.Converting ? _ui.Text("short.converting")
                : e.ConversionError != null ? _ui.Text("refuse.conversionfailed", e.ConversionError)
                : _ui.Text("refuse.damaged");
        }
        string? refusal = RundownNames.Refusal(e);
        if (refusal != null)
        {
            return refusal;
        }
        // Reached only for a readable, allowed recording, so the remaining reason is the game
        // state.
        return CanStart() ? null : _ui.Text(Replayer.Starting ? "list.starting" : "list.inlevel");
    }

    /// <summary>
    /// Only outside a level, in no lobby or the lobby, with no replay running or starting.
    /// </summary>
    static bool CanStart()
        => !Replayer.Active && !Replayer.Starting
        && GameStateManager.CurrentStateName is eGameStateName.NoLobby or eGameStateName.Lobby;

    /// Whether pressing Play would leave others behind in the lobby, rather
    /// than only this player going into the level.
    static bool OthersInLobby()
        => SNetwork.SNet.IsInLobby && SNetwork.SNet.LobbyPlayers != null && SNetwork.SNet.LobbyPlayers.Count > 1;

    static void Choose(ReplayEntry entry)
    {
        // Checked again at the press, since the page may have been drawn before the state changed.
        if (CanStart())
        {
            Play(entry.Path);
        }
    }

    /// Open the List screen if the bar is there.
    internal static bool Open() => _screen != null && _screen.Open();

    /// What Play does on the page, so it can be used without pressing the button.
    internal static void Play(string path)
    {
        ReplayEntry? first = ReplayLibrary.Find(Plugin.ReplayFolder, path, false);
        if (first?.Header == null || RundownNames.Refusal(first) != null)
        {
            // Start reports these back itself, where they are visible.
            Replayer.Start(path);
            return;
        }
        // Outside the lobby and the hub the replay starts at once; otherwise the lobby is left
        // first and Tick starts it.
        if (!SNetwork.SNet.IsInLobby && SNetwork.SNet.LocalPlayer?.IsInSessionHub != true)
        {
            Replayer.Start(path);
            return;
        }
        // Set before leaving so Tick can see it, and reset if leaving throws, so nothing starts
        // later unasked.
        _waitingFor = path;
        try
        {
            SNetwork.SNet.SessionHub.LeaveHub(false);
        }
        catch (Exception e)
        {
            _waitingFor = null;
            Plugin.Logger.Error("Leaving the lobby for a replay failed: " + e.Message);
        }
    }

    static void Mods(MenuScreenWindow details, ReplayHeader header)
    {
        // A different mod set is not a refusal, but why the statistics look
        // different should not need working out.
        ModDifference difference = ModDifference.Of(header.Plugins, Session.PluginsHere());
        var missingHere = new HashSet<string>(difference.OnlyRecorded, StringComparer.Ordinal);
        var otherVersion = difference.OtherVersion.ToDictionary(v => v.Name, v => v.Here, StringComparer.Ordinal);
        var here = Session.PluginsHere().ToDictionary(p => p.Guid, p => p.Version, StringComparer.Ordinal);
        // Plugin, its version, and whether it was there.
        details.Columns(new[] { 52f, 70f });
        details.AddHeader(UIText.Key("list.mods", header.Plugins.Count), UIText.Key("list.modversion"), UIText.Key("list.modnote"));
        foreach (PluginEntry plugin in header.Plugins.OrderBy(p => ModName(p.Guid), StringComparer.OrdinalIgnoreCase))
        {
            string name = MenuText.Plain(ModName(plugin.Guid));
            if (missingHere.Contains(plugin.Guid))
            {
                details.AddRow(new[] { Alert(name), Alert(plugin.Version), Alert(_ui.Text("mod.nothere")) });
            }
            else if (otherVersion.TryGetValue(plugin.Guid, out string? theirs))
            {
                details.AddRow(new[] { Warn(name), Warn(plugin.Version), Warn(_ui.Text("mod.otherversion", theirs)) });
            }
            else
            {
                details.AddRow(new[] { name, plugin.Version, "" });
            }
        }
        foreach (string guid in difference.OnlyHere)
        {
            string name = MenuText.Plain(ModName(guid));
            // The version is a dash when the id is not among the plugins loaded here.
            details.AddRow(new[] { Extra(name), Extra(here.TryGetValue(guid, out string? version) ? version : "—"), Extra(_ui.Text("mod.onlyhere")) });
        }
    }

    /// Whether the game content the recording was made with is the same here.
    static void Content(MenuScreenWindow details, ReplayHeader header)
    {
        // A recording with no content list says nothing about content.
        if (header.Content.Count == 0)
        {
            return;
        }
        ContentDifference difference = ContentDifference.Of(header.Content, Session.ContentHere());
        if (!difference.Any)
        {
            details.AddField(UIText.Key("list.content"), _ui.Text("content.same"), 38f);
            return;
        }
        if (difference.Missing.Count > 0)
        {
            details.AddField(UIText.Key("list.content"), Alert(_ui.Text("content.missing", string.Join("、", difference.Missing))), 38f);
        }
        if (difference.Changed.Count > 0)
        {
            details.AddField(UIText.Key("list.content"), Warn(_ui.Text("content.changed", string.Join("、", difference.Changed))), 38f);
        }
    }

    /// A muted accent for marks and extras beside the main content.
    static string Extra(string text) => UIKitColors.Tint(text, UIKitColors.MenuOver);

    /// <summary>
    /// Falls back to the id when the plugin is not loaded here or has no name.
    /// </summary>
    static string ModName(string guid) => BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.Plugins.TryGetValue(guid, out BepInEx.PluginInfo? info) && !string.IsNullOrEmpty(info.Metadata.Name) ? info.Metadata.Name : guid;
}
