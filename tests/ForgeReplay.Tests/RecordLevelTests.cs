using ForgeCore;
using ForgeReplay;
using Xunit;

namespace ForgeReplay.Tests;

// Job 12: a level played through the host example is recorded end to end (Session and PlayerRecorder as
// Plugin.Load joins them), and the file reads back as the replay list and the replayer read it.
[Collection("Static")]
public class RecordLevelTests
{
    private static string Newest(string[] before, string level) =>
        HostRun.Recordings().Except(before).Where(f => f.EndsWith("_" + level + ".frpl", StringComparison.Ordinal)).Single();

    // The recording as the code reads it: header, footer, and the timeline played to its end.
    private static (ReplayHeader Header, RunSummary Summary, List<Record> Events, List<Record> Samples) Read(string path)
    {
        using var stream = File.OpenRead(path);
        var log = ChunkLog.Open(stream, ReplayHeader.FormatVersion);
        var header = ReplayHeader.Decode(log.Read(log.Chunks[0]));
        var summary = RunSummary.Decode(log.Read(log.Chunks[^1]));
        var timeline = new Timeline(log);
        List<Record> events = [], samples = [];
        timeline.Advance(timeline.DurationMs, events.Add, samples.Add);
        return (header, summary, events, samples);
    }

    [Fact]
    public void ALevelPlayedIsRecordedWithItsPlayersMovesEventsAndOutcome()
    {
        var before = HostRun.Recordings();
        var finished = new List<RecordingInfo>();
        void Heard(RecordingInfo info) => finished.Add(info);
        ReplayEvents.RecordingFinished += Heard;
        try
        {
            HostRun.Script("player 0 Alice local", "player 1 Bob", "level 31 3 2 4242",
                "move 0 6 0 2 0.5", "move 1 3 0 3 0.5", "enemy 1 20 10 0 3", "frames 3",
                "shoot 0 1 30", "kill 1 1", "hurt 1 5", "door 1 open", "seconds 0.6",
                "terminal 1 QUERY KEY_1", "chat 0 hello", "seconds 0.2", "success");
            for (int i = 0; i < 60 && finished.Count == 0; i++) HostRun.Script("frames 1");
            HostRun.Script("frames 10");
        }
        finally { ReplayEvents.RecordingFinished -= Heard; }

        var path = Newest(before, "R31C3");
        Assert.Matches(@"^\d{8}-\d{6}_R31C3\.frpl$", Path.GetFileName(path));
        var info = Assert.Single(finished);
        Assert.Equal((path, "R7 RISE", "C3", Outcome.Success, true), (info.Path, info.RundownName, info.LevelCode, info.Outcome, info.Complete));

        var (header, summary, events, samples) = Read(path);
        Assert.Equal((31u, 3, 2, "R7 RISE", 4242, 4243, 4244), (header.RundownId, header.Tier, header.Index, header.RundownName,
            header.BuildSeed, header.HostIdSeed, header.SessionSeed));
        Assert.Equal(["Alice", "Bob"], header.Players.Select(p => p.Name));
        Assert.All(header.Players, p => Assert.Contains("GearStandard_" + p.Name, p.Loadout));

        // Each player walks: samples in between, ending where the walk ends.
        foreach (var (slot, x, z) in new[] { (0, 6f, 2f), (1, 3f, 3f) })
        {
            var walk = samples.Where(s => s.Entity == slot).ToList();
            Assert.Contains(walk, s => s.X > 0.5f && s.X < x - 0.5f);
            Assert.Equal((x, z), (MathF.Round(walk[^1].X, 1), MathF.Round(walk[^1].Z, 1)));
        }

        // The events of one frame share a time; the terminal and the chat come 0.6 s of play later (the clock is real time).
        uint At(ushort kind) => events.First(e => e.EventType == kind).TimeMs;
        ushort[] kinds = [EventKind.EnemyHurt, EventKind.EnemyDied, EventKind.PlayerHurt, EventKind.Door, EventKind.Terminal, EventKind.Chat];
        var times = kinds.Select(At).ToArray();
        Assert.InRange((int)(times[3] - times[0]), 0, 40);
        Assert.InRange((int)(times[5] - times[3]), 550, 1200);
        Assert.InRange((int)(times[5] - times[4]), 0, 40);

        Assert.Equal(Outcome.Success, summary.Outcome);
        Assert.InRange((int)summary.DurationMs, (int)times[5] + 150, (int)times[5] + 1000);
        Assert.Equal((30f, 0, 1), (summary.Players[0].BulletDamage, summary.Players[0].Kills, summary.Players[1].Kills));
        Assert.Equal(5f, summary.Players[1].DamageTaken);

        // Alice's shot went through her wielded gun: the gun's row (archetype 1 and its sound), and a shot row of
        // slot 0 with that gun whose ray struck an enemy limb (hit 1, kind 2).
        var gun = new PayloadReader(events.First(e => e.EventType == EventKind.WeaponSound).Payload!);
        Assert.Equal((1UL, "CARBINE_FIRE_AUTO"), (gun.U(), gun.Text()));
        var shot = new PayloadReader(events.Single(e => e.EventType == EventKind.Shot).Payload!);
        Assert.Equal((0UL, 1UL), (shot.U(), shot.U()));
        shot.Pos();
        shot.Pos();
        Assert.Equal((1UL, 2UL), (shot.U(), shot.U()));
    }

    [Fact]
    public void AFailedLevelThenOneLeftEarlyKeepTheirOwnOutcomes()
    {
        var before = HostRun.Recordings();
        HostRun.Script("player 0 Alice local", "level 31 4 0 11", "seconds 0.2", "fail", "level 31 4 1 12", "seconds 0.2", "leave", "frames 5");
        Assert.Equal(Outcome.Fail, Read(Newest(before, "R31D1")).Summary.Outcome);
        Assert.Equal(Outcome.Left, Read(Newest(before, "R31D2")).Summary.Outcome);
    }

    [Fact]
    public void WithRecordingSwitchedOffALevelLeavesNoFile()
    {
        var before = HostRun.Recordings();
        HostRun.Script("player 0 Alice local");
        Plugin.RecordingEnabled.Value = false;
        try { HostRun.Script("level 31 4 2 13", "seconds 0.2", "success", "frames 5"); }
        finally { Plugin.RecordingEnabled.Value = true; }
        Assert.Empty(HostRun.Recordings().Except(before));
    }
}
