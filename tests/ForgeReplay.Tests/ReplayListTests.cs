/*
 * Drives the game host through HostRun scripts that set up players and levels, step frames and
 * click the menu screens, then checks the list against the recordings those runs write. Screen
 * checks find rows by their text, so Read waits out the details page's loading message and Click
 * looks behind More when a button is hidden. The sorting and section test reaches the non-public
 * ReplayList statics by reflection, and the starring test calls ReplayShelf on plain files in a
 * temp folder. The class sits in the "Static" collection because it changes shared static state.
 */
using System.Reflection;
using System.Text.Json;
using ForgeReplay;
using Xunit;

namespace ForgeReplay.Tests;

// The replay list a player opens from the menu bar (ReplayList), its sorting and sections, starring and deleting.
[Collection("Static")]
public class ReplayListTests : IDisposable
{
    /// <summary>
    /// Temp folders made by NewFolder, deleted recursively once each test ends.
    /// </summary>
    private readonly List<string> _folders = new();

    public void Dispose() => _folders.ForEach(f => Directory.Delete(f, true));

    // Waits (in game frames) until the details page has read the recording, and returns the screen.
    private static string Read()
    {
        string screen = "";
        // i == 0 forces one pass; after that the loop repeats while the loading text shows, up to
        // 20 passes of 6 frames.
        for (int i = 0; i < 20 && (i == 0 || screen.Contains("Reading the recording")); i++) screen = HostRun.Script("frames 6", "screen");
        return screen;
    }

    private static void Click(string button)
    {
        // A button missing from the screen is assumed to sit behind More.
        if (!HostRun.Script("screen").Contains("[" + button + "]")) HostRun.Script("click More");
        HostRun.Script("click " + button);
    }

    [Fact]
    public void AFinishedLevelIsListedWithItsRowAndDetailsAndExportsItsStats()
    {
        // The script adds a local player and a second one, starts level 31 5 3, has the enemy
        // killed, leaves a note and ends the level in success.
        HostRun.Script("player 0 Alice local", "player 1 Bob", "level 31 5 3 7140", "enemy 1 20 12 0 3", "shoot 0 1 30",
            "kill 1 1", "note J14 door opened", "frames 30", "success", "frames 3");
        // This level is filed under the R31E4 tag and shown in the list as R7 RISE · E4.
        string path = HostRun.Newest("R31E4");
        var entry = ReplayLibrary.List(HostRun.ReplayFolder).Single(e => e.Path == path);
        // A success ending gives a complete recording with both players in its header.
        Assert.Equal((Outcome.Success, true, 2), (entry.Outcome, entry.Complete, entry.Header!.Players.Count));

        HostRun.Script("open List", "click All", "click R7 RISE · E4");
        var lines = Read().Split('\n').Select(l => l.Trim()).ToList();
        // The row joins rundown and level, start time, the length from TimelineMath.Clock and the
        // result; its summary line follows directly below.
        int row = lines.IndexOf("> R7 RISE · E4 | Today " + entry.Start.ToString("HH:mm") + " | " + ForgeUI.TimelineMath.Clock(entry.DurationMs) + " | Cleared");
        Assert.Equal("2 players | 1 kills · 0 downs", lines[row + 1]);
        Assert.Contains("-- R7 RISE · E4  Cleared --", lines);
        Assert.Contains("Team | Damage | Kills | Downs | Rating", lines);
        // Bob has no rating, so a dash stands in his Rating column.
        Assert.Contains("Bob | 70 | 1 | 0 | —", lines);

        Click("Export stats");
        string stats = StatsExport.PathOf(path);
        // Export writes the stats beside the recording and confirms this with a toast.
        Assert.Contains("! Success: Statistics exported to " + stats, HostRun.Script("screen"));
        HostRun.Script("close");
        using var json = JsonDocument.Parse(File.ReadAllText(stats));
        var root = json.RootElement;
        // The level numbers 31, 5 and 3 and the local player's name come back as rundown, tier,
        // index and recorder.
        Assert.Equal((31, 5, 3, "Alice"), (root.GetProperty("rundown").GetInt32(), root.GetProperty("tier").GetInt32(),
            root.GetProperty("index").GetInt32(), root.GetProperty("recorder").GetString()));
        var alice = root.GetProperty("players")[0];
        Assert.Equal((1, 1), (alice.GetProperty("rays").GetInt32(), alice.GetProperty("rayHits").GetInt32()));
        var bob = root.GetProperty("players")[1];
        Assert.Equal(("Bob", 1, 70d), (bob.GetProperty("name").GetString(), bob.GetProperty("kills").GetInt32(), bob.GetProperty("meleeDamage").GetDouble()));
        Assert.Equal(1, root.GetProperty("kills").EnumerateArray().Single().GetProperty("slot").GetInt32());
        var note = root.GetProperty("notes").EnumerateArray().Single();
        Assert.Equal(("J14", "door", "opened"), (note.GetProperty("mod").GetString(), note.GetProperty("kind").GetString(), note.GetProperty("payload").GetString()));
        Assert.Equal(JsonValueKind.Array, root.GetProperty("highlights").ValueKind);
        Assert.Equal(JsonValueKind.Object, root.GetProperty("report").ValueKind);
    }

    /// <summary>
    /// ReplayList is looked up by name because these tests reach it only by reflection.
    /// </summary>
    private static readonly Type List = typeof(ReplayEntry).Assembly.GetType("ForgeReplay.ReplayList")!;

    /// <summary>
    /// Names starting with "a" get the Alpha rundown and the rest Beta; an unreadable entry has no
    /// header.
    /// </summary>
    private static ReplayEntry Entry(string name, int day, uint ms, Outcome outcome, bool starred = false, bool readable = true) =>
        new("/r/" + name + ".frpl", starred, new DateTime(2024, 1, day), "R1A1", ms, outcome, true,
            readable ? new ReplayHeader { RundownName = name[..1] == "a" ? "Alpha" : "Beta" } : null, null);

    // The columns (1 rundown, 3 start, 4 length, 5 result) order readable rows, ties newest first; unreadable
    // rows follow newest first. The sections: all, starred, cleared, not cleared, and the unreadable ones.
    [Fact]
    public void RowsSortByTheChosenColumnAndSectionsPickTheirRows()
    {
        // _sort and _descending are static, so their values are saved and put back in the finally
        // block.
        var sort = List.GetField("_sort", BindingFlags.NonPublic | BindingFlags.Static)!;
        var descending = List.GetField("_descending", BindingFlags.NonPublic | BindingFlags.Static)!;
        var sorted = List.GetMethod("Sorted", BindingFlags.NonPublic | BindingFlags.Static)!;
        // The parameter types pick the (ReplayEntry, int, string) signature of Shown.
        var shown = List.GetMethod("Shown", BindingFlags.NonPublic | BindingFlags.Static, [typeof(ReplayEntry), typeof(int), typeof(string)])!;
        ReplayEntry[] all =
        [
            Entry("a1", 1, 60000, Outcome.Success, starred: true), Entry("b2", 2, 30000, Outcome.Fail), Entry("a3", 3, 30000, Outcome.Left),
            Entry("u4", 4, 0, Outcome.Interrupted, readable: false), Entry("u5", 5, 0, Outcome.Interrupted, readable: false),
        ];
        object was = sort.GetValue(null)!, wasDescending = descending.GetValue(null)!;
        string Order(int column, bool down)
        {
            sort.SetValue(null, column);
            descending.SetValue(null, down);
            // The entries go in reversed, so an order that merely kept the input would fail.
            return string.Join(" ", ((IEnumerable<ReplayEntry>)sorted.Invoke(null, [all.Reverse()])!).Select(e => Path.GetFileNameWithoutExtension(e.Path)));
        }
        try
        {
            // Start descending gives days 3, 2, 1; in every order the unreadable u5 and u4 close
            // the list, newest first.
            Assert.Equal("a3 b2 a1 u5 u4", Order(3, true));
            Assert.Equal("a1 b2 a3 u5 u4", Order(3, false));
            // a3 and b2 share 30000 ms, so the tie goes to a3, the newer one.
            Assert.Equal("a3 b2 a1 u5 u4", Order(4, false));
            Assert.Equal("a1 a3 b2 u5 u4", Order(4, true));
            // Both Alpha entries come first, tied, with the newer a3 ahead.
            Assert.Equal("a3 a1 b2 u5 u4", Order(1, false));
            // Ascending by result puts Left, Success and Fail in that order here.
            Assert.Equal("a3 a1 b2 u5 u4", Order(5, false));
            Assert.Equal("b2 a1 a3 u5 u4", Order(5, true));
        }
        finally
        {
            sort.SetValue(null, was);
            descending.SetValue(null, wasDescending);
        }
        string In(int section, string? rundown = null) => string.Join(" ",
            all.Where(e => (bool)shown.Invoke(null, [e, section, rundown])!).Select(e => Path.GetFileNameWithoutExtension(e.Path)));
        // Sections 0 to 3 hold only readable entries, and section 4 holds the unreadable ones.
        Assert.Equal(("a1 b2 a3", "a1", "a1", "b2 a3", "u4 u5"), (In(0), In(1), In(2), In(3), In(4)));
        // The rundown filter narrows the readable sections but leaves the unreadable section
        // whole, since those entries have no rundown name.
        Assert.Equal(("a1 a3", "a3", "u4 u5"), (In(0, "Alpha"), In(3, "Alpha"), In(4, "Alpha")));
    }

    private string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "frpl-list-" + Guid.NewGuid().ToString("N"));
        _folders.Add(folder);
        Directory.CreateDirectory(folder);
        return folder;
    }

    // Starring moves the recording and its stats into starred/ and back; the recording being written stays; a taken
    // name moves nothing; stats that cannot follow bring the recording back.
    [Fact]
    public void StarringMovesARecordingWithItsStatsExceptTheOneBeingWritten()
    {
        var folder = NewFolder();
        var path = Path.Combine(folder, "20240101-100000_R1A1.frpl");
        File.WriteAllText(path, "rec");
        File.WriteAllText(StatsExport.PathOf(path), "{}");
        var entry = new ReplayEntry(path, false, default, "R1A1", 0, Outcome.Success, true, null, null);
        var starred = Path.Combine(folder, ReplayLibrary.StarredFolder, Path.GetFileName(path));

        // The fourth argument is the recording being written; when it is this path, nothing moves
        // and null comes back.
        Assert.Null(ReplayShelf.Star(entry, true, folder, path));
        Assert.True(File.Exists(path));
        Assert.Equal(starred, ReplayShelf.Star(entry, true, folder, null));
        Assert.True(File.Exists(starred) && File.Exists(StatsExport.PathOf(starred)) && !File.Exists(StatsExport.PathOf(path)));
        // Unstarring takes the starred path and returns the original one, and the stats move back
        // with it.
        Assert.Equal(path, ReplayShelf.Star(entry with { Path = starred, Starred = true }, false, folder, null));
        Assert.True(File.Exists(path) && File.Exists(StatsExport.PathOf(path)) && !File.Exists(starred));

        File.WriteAllText(starred, "other");
        // A starred file of the same name already exists, so the move throws and the recording
        // keeps its content.
        Assert.Throws<IOException>(() => ReplayShelf.Star(entry, true, folder, null));
        Assert.Equal("rec", File.ReadAllText(path));
        File.Delete(starred);
        // A directory in place of the stats target makes the stats move fail, after which the
        // recording must be back where it was.
        Directory.CreateDirectory(StatsExport.PathOf(starred));
        Assert.ThrowsAny<IOException>(() => ReplayShelf.Star(entry, true, folder, null));
        Assert.True(File.Exists(path) && File.Exists(StatsExport.PathOf(path)) && !File.Exists(starred));
    }

    // Delete asks first; the recording still being written is refused with a toast; a finished one goes with its stats.
    [Fact]
    public void DeleteAsksAndRefusesTheRecordingBeingWritten()
    {
        // The level is started but not ended, so its recording is still being written while its
        // details are open.
        HostRun.Script("player 0 Alice local", "level 31 6 1 7141", "frames 20", "open List", "click All", "click R7 RISE · F2");
        string path = HostRun.Newest("R31F2");
        Click("Delete");
        Assert.Contains("[Delete for good] [Cancel]", HostRun.Script("screen"));
        // Confirming is refused with a warning toast, and the file stays.
        Assert.Contains("! Warn: This recording is still being made and cannot be deleted.", HostRun.Script("click Delete for good", "screen"));
        Assert.True(File.Exists(path));
        // Leaving the level and stepping frames ends the recording, so the second delete is
        // allowed.
        HostRun.Script("close", "leave", "frames 3");

        File.WriteAllText(StatsExport.PathOf(path), "{}");
        HostRun.Script("open List", "click All", "click R7 RISE · F2");
        Click("Delete");
        // Clicking Delete only asks; the file goes once Delete for good is clicked.
        Assert.True(File.Exists(path));
        HostRun.Script("click Delete for good", "close");
        Assert.False(File.Exists(path) || File.Exists(StatsExport.PathOf(path)));
    }
}
