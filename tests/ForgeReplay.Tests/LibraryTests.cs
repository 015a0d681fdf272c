/*
 * Checks the replay library against real files in throwaway temp folders: pruning by count and
 * size, listing recordings with their outcome or refusal, converting an old format when listed,
 * and two static parts of the plugin. Record builds chunk logs in the order the recorder writes
 * them, so the listing cases differ only in version, whether the log was finished and whether a
 * summary was appended. The tests set static state on Session and Plugin, so they sit in the
 * "Static" collection, which xUnit runs one test at a time rather than in parallel.
 */
using System.Reflection;
using ForgeCore;
using ForgeReplay;
using Xunit;

namespace ForgeReplay.Tests;

[Collection("Static")]
public class LibraryTests : IDisposable
{
    /// <summary>
    /// Every folder NewFolder hands out, so Dispose can delete it recursively; xUnit builds a fresh
    /// instance for each test and disposes it afterwards.
    /// </summary>
    private readonly List<string> _folders = new();

    public void Dispose() => _folders.ForEach(f => Directory.Delete(f, true));

    private string NewFolder()
    {
        // The "N" format gives 32 hex digits without dashes, so each test gets a folder name of
        // its own.
        var folder = Path.Combine(Path.GetTempPath(), "frpl-tests-" + Guid.NewGuid().ToString("N"));
        _folders.Add(folder);
        Directory.CreateDirectory(folder);
        return folder;
    }

    // A recording made the way Session and the recorder make one: header first, data, the summary last.
    private static string Record(string folder, string name, uint version, bool finish, Outcome? outcome, byte[]? data = null)
    {
        var path = Path.Combine(folder, name);
        // CreateNew throws if the name already exists, so a test cannot append to an older
        // recording by mistake.
        using var stream = new FileStream(path, FileMode.CreateNew);
        var writer = ChunkLog.Create(stream, version);
        writer.Append(ChunkType.Header, 0, 0, new ReplayHeader { RundownId = 7, RecorderName = "Ann" }.Encode());
        // The live chunk ends at 5000 ms, which is the duration a listing falls back to when no
        // summary follows.
        writer.Append(ChunkType.Live, 0, 5000, data ?? []);
        if (outcome is { } o) writer.Append(ChunkType.Summary, 5000, 5000, new RunSummary { Outcome = o, DurationMs = 61000 }.Encode());
        // Without Finish the log is left like a run cut off mid-recording.
        if (finish) writer.Finish();
        return path;
    }

    [Fact]
    public void PruneKeepsTheNewestTwentyAndTheSizeCapButNeverStarred()
    {
        var folder = NewFolder();
        var starred = Directory.CreateDirectory(Path.Combine(folder, ReplayLibrary.StarredFolder)).FullName;
        string Name(int i) => $"20240101-{i:000000}_R1A1.frpl";
        // Name pads i to six digits, so the names sort by i and Name(22) is the newest; 23 files
        // of 100 bytes are three more than the twenty kept.
        for (var i = 0; i < 23; i++) File.WriteAllBytes(Path.Combine(folder, Name(i)), new byte[100]);
        for (var i = 0; i < 2; i++) File.WriteAllBytes(Path.Combine(starred, Name(i)), new byte[100]);
        File.WriteAllText(StatsExport.PathOf(Path.Combine(folder, Name(0))), "{}");

        // Names 0, 1 and 2 are the ones removed, and the stats file beside Name(0) goes with its
        // recording.
        Assert.Equal(3, ReplayLibrary.Prune(folder));
        Assert.False(File.Exists(Path.Combine(folder, Name(2))));
        Assert.False(File.Exists(StatsExport.PathOf(Path.Combine(folder, Name(0)))));
        Assert.True(File.Exists(Path.Combine(folder, Name(3))));

        // 20 here and 2 starred make 2200 bytes; at 1000 the oldest go until 8 are left here.
        Assert.Equal(12, ReplayLibrary.Prune(folder, 1000));
        // GetFiles gives no fixed order, so the names are sorted ordinally before they are
        // compared.
        Assert.Equal(Enumerable.Range(15, 8).Select(Name), Directory.GetFiles(folder, "*.frpl").Select(Path.GetFileName).Order(StringComparer.Ordinal));
        // A cap no shelf can meet still leaves the newest recording, and the starred ones.
        Assert.Equal(7, ReplayLibrary.Prune(folder, 1));
        Assert.Equal([Name(22)], Directory.GetFiles(folder, "*.frpl").Select(Path.GetFileName));
        // Starred recordings count toward the size, yet even a one-byte cap leaves them all in
        // place.
        Assert.Equal(2, Directory.GetFiles(starred, "*.frpl").Length);
    }

    [Fact]
    public void ListedRecordingsGiveOutcomeDurationOrTheirRefusal()
    {
        var folder = NewFolder();
        // Start and Level are read from the file name's date-time prefix and its R7C1 suffix,
        // while the outcome and 61000 ms come from the summary chunk.
        var done = ReplayLibrary.One(Record(folder, "20240302-101500_R7C1.frpl", 13, true, Outcome.Success), false, false);
        Assert.Equal((Outcome.Success, 61000u, true, "R7C1", new DateTime(2024, 3, 2, 10, 15, 0)),
            (done.Outcome, done.DurationMs, done.Complete, done.Level, done.Start));
        Assert.Equal(("Ann", (string?)null), (done.Header!.RecorderName, done.Refusal));

        // A run cut off before its summary lasts as far as its last chunk.
        var cut = ReplayLibrary.One(Record(folder, "20240302-111500_R7C2.frpl", 13, false, null), false, false);
        Assert.Equal((Outcome.Interrupted, 5000u, false), (cut.Outcome, cut.DurationMs, cut.Complete));
        Assert.NotNull(cut.Header);

        var garbage = Path.Combine(folder, "20240302-121500_R7C3.frpl");
        File.WriteAllText(garbage, "not a recording at all");
        // Text without the chunk-log structure is refused with a message instead of throwing, and
        // no header is given.
        var bad = ReplayLibrary.One(garbage, false, false);
        Assert.Null(bad.Header);
        Assert.Equal("The file is not a chunk log.", bad.Refusal);
    }

    [Fact]
    public void AnOldFormatRecordingIsConvertedWhenListed()
    {
        var folder = NewFolder();
        // Format 9 motion events lacked crouch and aim pitch; the converter adds them as zeros.
        var motion = new PayloadWriter().Reset().U(1).S(20).S(-20).Span.ToArray();
        var buffer = new byte[256];
        var encoder = new SampleEncoder();
        encoder.Begin(buffer, 0, true);
        encoder.Event(1000, EventKind.PlayerMotion, motion);
        // buffer[..encoder.Length] keeps only the bytes the encoder wrote.
        var path = Record(folder, "20230101-090000_R2B1.frpl", 9, true, Outcome.Fail, buffer[..encoder.Length]);

        // With waitForConversion the call is expected to return after the rewrite, which is why
        // the file is reopened straight away as format 13 and must still carry rundown 7 in its
        // header.
        var entry = ReplayLibrary.One(path, true, waitForConversion: true);
        Assert.Equal((Outcome.Fail, (string?)null, (string?)null, true), (entry.Outcome, entry.Refusal, entry.ConversionError, entry.Complete));
        Assert.Equal(7u, entry.Header!.RundownId);
        using var stream = File.OpenRead(path);
        var log = ChunkLog.Open(stream, 13);
        var events = new List<Record>();
        // Chunks[1] is the live chunk, because Record writes the header chunk first.
        SampleDecoder.Events(log.Read(log.Chunks[1]), log.Chunks[1].RawLength, 0, events.Add);
        Assert.Equal((1000u, EventKind.PlayerMotion), (events.Single().TimeMs, (ushort)events.Single().EventType));
        Assert.Equal([.. motion, 0, 0], events.Single().Payload);
    }

    [Fact]
    public void EndedExpeditionsSetTheOutcomeAndOtherStatesLeaveIt()
    {
        // The Outcome setter is not public, so reflection seeds it with Left, the value each
        // transition is checked against.
        var outcome = typeof(Session).GetProperty(nameof(Session.Outcome), BindingFlags.NonPublic | BindingFlags.Static)!;
        outcome.SetValue(null, Outcome.Left);
        // AfterLevel is not an ending here, so Left stays.
        Session.StateChanged(eGameStateName.InLevel, eGameStateName.AfterLevel);
        Assert.Equal(Outcome.Left, Session.Outcome);
        Session.StateChanged(eGameStateName.InLevel, eGameStateName.ExpeditionSuccess);
        Assert.Equal(Outcome.Success, Session.Outcome);
        // Resetting to Left makes the Fail assertion prove that this transition wrote the value,
        // not the earlier one.
        outcome.SetValue(null, Outcome.Left);
        Session.StateChanged(eGameStateName.InLevel, eGameStateName.ExpeditionFail);
        Assert.Equal(Outcome.Fail, Session.Outcome);
    }

    [Fact]
    public void AnUnusableFolderSettingFallsBackToTheGameFolder()
    {
        // The static Logger is given a value before ChooseFolder is invoked through reflection.
        typeof(Plugin).GetProperty(nameof(Plugin.Logger), BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, ForgeCore.Log.For(Plugin.Id));
        var choose = typeof(Plugin).GetMethod("ChooseFolder", BindingFlags.NonPublic | BindingFlags.Static)!;
        string Choose(string chosen) => (string)choose.Invoke(null, [chosen, "/game/replay", true])!;
        var folder = NewFolder();
        // UnusableFolder is static and shared, so it starts null here and is set back to null at
        // the end.
        Plugin.UnusableFolder = null;

        // A blank setting falls back to the default without being recorded as unusable.
        Assert.Equal("/game/replay", Choose("  "));
        Assert.Null(Plugin.UnusableFolder);
        // The path through x/.. comes back normalized, and that folder is created.
        Assert.Equal(Path.Combine(folder, "mine"), Choose(Path.Combine(folder, "x", "..", "mine")));
        Assert.Empty(Directory.GetFiles(Path.Combine(folder, "mine")));   // the write test is gone
        Assert.Null(Plugin.UnusableFolder);

        // A relative path falls back and is remembered exactly as it was given.
        Assert.Equal("/game/replay", Choose("relative/replays"));
        Assert.Equal("relative/replays", Plugin.UnusableFolder);
        var file = Path.Combine(folder, "a-file");
        File.WriteAllText(file, "");
        // The path runs through an ordinary file, so it is reported as unusable too.
        Assert.Equal("/game/replay", Choose(Path.Combine(file, "replays")));   // cannot be created
        Assert.Equal(Path.Combine(file, "replays"), Plugin.UnusableFolder);
        Plugin.UnusableFolder = null;
    }
}
