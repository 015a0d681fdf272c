using ForgeReplay;
using Xunit;

namespace ForgeReplay.Tests;

// The calls other mods make (ReplayControl, ReplayEvents, ReplayProbe), driven through the host example.
[Collection("Static")]
public class PublicApiTests
{
    // A level recorded with a note another mod writes, listed, played, its state asked and its note heard.
    [Fact]
    public void ARecordingIsAnnouncedListedPlayedAndItsNoteRaised()
    {
        var before = Directory.Exists(HostRun.ReplayFolder)
            ? Directory.GetFiles(HostRun.ReplayFolder, "*.frpl", SearchOption.AllDirectories).Select(Path.GetFileName).ToHashSet() : [];
        var finished = new List<(RecordingInfo Info, int Thread)>();
        var notes = new List<ReplayNote>();
        // Only this test's recording counts: an earlier test's may still be announced.
        Action<RecordingInfo> onFinished = r => { if (!before.Contains(Path.GetFileName(r.Path))) finished.Add((r, Environment.CurrentManagedThreadId)); };
        Action<ReplayNote> onNote = notes.Add;
        ReplayEvents.RecordingFinished += onFinished;
        ReplayEvents.OnNote += onNote;
        try
        {
            HostRun.Script("player 0 Alice local", "level 31 1 0 7160", "enemy 1 20 12 0 3", "frames 3",
                "note J16 boss phase two", "shoot 0 1 30", "frames 3", "success", "frames 3");
            var (info, thread) = Assert.Single(finished);
            Assert.Equal(Environment.CurrentManagedThreadId, thread);
            Assert.Equal((Outcome.Success, true, "A1"), (info.Outcome, info.Complete, info.LevelCode));
            string name = Path.GetFileName(info.Path);
            Assert.Contains(name + " rundown='R7 RISE' level=A1 missing='' playable build=1/1 complete duration="
                + info.DurationMs + "ms outcome=Success", ReplayControl.List().Split('\n'));

            // Starred the way the list stars it; a bare name is found in starred/ too.
            ReplayShelf.Star(ReplayLibrary.One(info.Path, false, false), true, HostRun.ReplayFolder, null);
            Assert.Contains(name + " starred rundown=", ReplayControl.List());
            Assert.Equal("playing " + name, ReplayControl.Play(name));
            Assert.Equal("tracing", ReplayProbe.TraceStart());
            // The drop builds the level; playing starts once the analysis is in.
            for (int i = 0; i < 90 && !ReplayControl.State().StartsWith("playing "); i++) HostRun.Script("frames 1");
            Assert.StartsWith("playing ", ReplayControl.State());
            Assert.EndsWith("/" + info.DurationMs + " ms speed 1 view Orbit follow 0", ReplayControl.State());
            // Wrong arguments while a replay plays.
            Assert.Equal("no view top; one of Free, Orbit, Follow, Eye, Overhead", ReplayControl.View("top"));
            Assert.Equal("no replay", ReplayControl.Jump(-5));
            Assert.Equal("no assist sky; one of fog, brightness", ReplayControl.Assist("sky", "on"));
            Assert.Equal("no film action spin; one of mark, play, stop, clear, state", ReplayControl.Film("spin"));
            // "0" leaves brightness off; "on" without a number uses 0.2.
            Assert.StartsWith("assist fog off brightness off |", ReplayControl.Assist("brightness", "0"));
            Assert.StartsWith("assist fog off brightness on 0.2 ", ReplayControl.Assist("brightness", "on"));

            Assert.StartsWith("playing " + (info.DurationMs - 300) + "/", ReplayControl.Jump((int)info.DurationMs - 300));
            HostRun.Script("frames 20");
            var note = Assert.Single(notes);
            Assert.Equal(("J16", "boss", "phase two", false), (note.ModId, note.Kind, note.Payload, note.Mark));
            Assert.Matches(@"^0\.000 CARBINE_FIRE_AUTO replay\n0\.000 BULLETHITENEMYSYNC replay\n", ReplayProbe.TraceStop());
            Assert.Equal("not tracing", ReplayProbe.TraceStop());

            Assert.Equal("leaving the replay", ReplayControl.Exit());
            HostRun.Script("frames 3");
            Assert.Equal("idle", ReplayControl.State());
            Assert.Single(finished);
        }
        finally
        {
            ReplayEvents.RecordingFinished -= onFinished;
            ReplayEvents.OnNote -= onNote;
            ReplaySounds.Trace = null!;
            if (Replayer.Active) { ReplayControl.Exit(); HostRun.Script("frames 3"); }
        }
    }

    // An export asked for long after the list was last built keeps the read it starts, so asking again exports.
    [Fact]
    public void ExportStatsFinishesWithoutTheListOpen()
    {
        HostRun.Script("player 0 Alice local", "level 31 1 0 7170", "frames 3", "success", "frames 3");
        string name = Path.GetFileName(HostRun.Newest("R31A1"));
        UnityEngine.Time.Advance(61f);
        string answer = ReplayControl.ExportStats(name);
        for (int i = 0; i < 60 && answer.StartsWith("reading "); i++)
        {
            HostRun.Script("frames 1");
            answer = ReplayControl.ExportStats(name);
        }
        Assert.StartsWith("exported ", answer);
    }

    // With no replay running the calls that need one say so, and the others report the idle state.
    [Fact]
    public void WithNothingPlayingTheCallsSaySo()
    {
        HostRun.Script("frames 1");
        Assert.Equal("idle", ReplayControl.State());
        Assert.Equal("idle", ReplayControl.Pause());
        Assert.Equal("idle", ReplayControl.Resume());
        foreach (var answer in new[] { ReplayControl.Jump(100), ReplayControl.View("Eye"), ReplayControl.LookAt(1, 2, 3),
                     ReplayControl.Auto("on"), ReplayControl.Assist("fog", "on"), ReplayControl.Screen("stats"),
                     ReplayControl.Film("mark"), ReplayControl.Exit(), ReplayProbe.Held() })
            Assert.Equal("no replay", answer);
        Assert.Equal("no replay | idle", ReplayControl.HighlightList(2));
        Assert.Equal("not tracing", ReplayProbe.TraceStop());
        // The probe's watch keeps the slot in 0..3.
        Assert.Equal("idle", ReplayProbe.Watch(5));
        Assert.Equal(1, Replayer.Follow);
        ReplayProbe.Watch(-1);
        Assert.Equal(3, Replayer.Follow);
        Replayer.Follow = 0;
    }

    // Names that match no playable recording, and a damaged file, which answers with its own refusal.
    [Fact]
    public void UnknownOrUnreadableNamesAreRefused()
    {
        HostRun.Script("frames 1");
        Directory.CreateDirectory(HostRun.ReplayFolder);
        var damaged = Path.Combine(HostRun.ReplayFolder, "20000101-000000_R1A1.frpl");
        File.WriteAllBytes(damaged, new byte[64]);
        try
        {
            Assert.Equal("no playable recording matches nothing.frpl", ReplayControl.Play("nothing.frpl"));
            // Only a bare name is looked for, in the folder and in starred/.
            Assert.Equal("no playable recording matches starred/x.frpl", ReplayControl.Play("starred/x.frpl"));
            var refusal = ReplayLibrary.One(damaged, false, false).Refusal;
            Assert.False(string.IsNullOrEmpty(refusal));
            Assert.Equal(refusal, ReplayControl.Play(Path.GetFileName(damaged)));
            Assert.Contains("20000101-000000_R1A1.frpl rundown=", ReplayControl.List());
            Assert.Contains(" unplayable=damaged build=/", ReplayControl.List());
            Assert.DoesNotContain(ReplayControl.Recordings(), r => r.Path == damaged);
            Assert.Equal("no readable recording matches 20000101-000000_R1A1.frpl", ReplayControl.ExportStats(Path.GetFileName(damaged)));
            Assert.Equal("idle", ReplayControl.State());
        }
        finally { File.Delete(damaged); }
    }

    // Disk only reads with no argument; with one it stores the cap in the config file.
    [Fact]
    public void DiskStoresTheCapInTheConfig()
    {
        int before = Plugin.DiskLimitMb.Value;
        try
        {
            Assert.Matches(@"^disk used=\d+ bytes limit=" + before + @" MB keep=20 listed=\d+ starred=\d+$", ReplayControl.Disk());
            Assert.Contains(" limit=0 MB ", ReplayControl.Disk(0));
            Assert.Equal(0, Plugin.DiskLimitMb.Value);
            Assert.Contains("DiskLimitMB = 0", File.ReadAllText(Plugin.DiskLimitMb.ConfigFile.ConfigFilePath));
        }
        finally { Plugin.DiskLimitMb.Value = before; }
    }
}
