using ForgeCore;
using ForgeReplay;
using Xunit;

namespace ForgeReplay.Tests;

// Job 15: a recording played from the list's Play button (Replayer, the replay screen, the camera and keys), and the
// rules playback rests on: a jump restores the state at its time, the highlights picked, the stats pages' figures.
[Collection("Static")]
public class PlaybackTests
{
    private static (float, float, float) At(UnityEngine.Vector3 v) => (MathF.Round(v.x, 1), MathF.Round(v.y, 1), MathF.Round(v.z, 1));

    [Fact]
    public void AReplayStartedFromTheListPlacesTheFollowedPlayerAndListsItsEvents()
    {
        HostRun.Script("player 0 Alice local", "player 1 Bob", "level 31 2 5 8150", "move 0 5 0 4 0.2", "frames 14",
            "door 1 open", "chat 1 on my way", "frames 6", "success");
        string name = Path.GetFileName(HostRun.Newest("R31B6"));
        try
        {
            HostRun.Script("open List", "click All", "click R7 RISE · B6", "click Play", "click Leave the lobby and play");
            for (int i = 0; i < 60 && !ReplayControl.State().StartsWith("playing"); i++) HostRun.Script("frames 5");
            Assert.Equal(name, Path.GetFileName(Replayer.Pending!.Path));
            var start = At(Puppeteer.BodyOf(0).transform.position);
            var door = Host.Game.Doors[0];
            Assert.Equal(LevelGeneration.eDoorStatus.Closed, door.LastStatus);

            // To the end (+5 s on the bar): the followed player's stand-in stands where the walk ended, the door is open.
            HostRun.Script("click +5s", "frames 2");
            Assert.StartsWith("at end ", ReplayControl.State());
            Assert.EndsWith(" view Orbit follow 0", ReplayControl.State());
            Assert.Equal((5f, 0f, 4f), At(Puppeteer.BodyOf(Replayer.Follow).transform.position));
            Assert.Equal(LevelGeneration.eDoorStatus.Open, door.LastStatus);

            var screen = HostRun.Script("click Events", "frames 2", "screen").Split('\n').Select(l => l.Trim()).ToList();
            Assert.Contains("== HUD Screen ==", screen);
            int events = screen.IndexOf("Events");
            Assert.Equal(["0:01  Door opened", "0:01  Chat  Bob"], screen.GetRange(events + 1, 2));

            // A row clicked jumps back before its moment: the stand-in is back at the start, the door closed again.
            HostRun.Script("click Door opened", "frames 2");
            Assert.Equal(start, At(Puppeteer.BodyOf(0).transform.position));
            Assert.Equal(LevelGeneration.eDoorStatus.Closed, door.LastStatus);

            // The level's cleanup stops the replay, and the list comes back.
            HostRun.Script("leave", "frames 2");
            Assert.Equal("idle", ReplayControl.State());
            Assert.Contains("== Replays ==", HostRun.Script("screen"));
        }
        finally
        {
            HostRun.Script("close");
            if (Replayer.Active) { ReplayControl.Exit(); HostRun.Script("frames 3", "close"); }
        }
    }

    // A recording of a walker (entity 0 at x = t / 1000 m), an enemy (5) there from 300 to 1500 ms and a door (7)
    // opened at 1200 ms, in blocks of 500 ms with a keyframe every 2 s that writes what stands, as the recorder does.
    private static Timeline Recorded()
    {
        var stream = new MemoryStream();
        var writer = ChunkLog.Create(stream, 13);
        bool open = false, alive = false;
        byte[] Door() => new PayloadWriter().Reset().U(7).U(open ? 1UL : 0).Span.ToArray();
        byte[] Spawn() => new PayloadWriter().Reset().U(5).U(55).U(20).Pos(3, 0, 3).U(1000).Span.ToArray();
        void Standing(BlockPipeline p, uint ms)
        {
            if (open) p.Event(ms, EventKind.Door, Door());
            if (alive) p.Event(ms, EventKind.EnemySpawn, Spawn());
        }
        var pipe = new BlockPipeline(writer, _ => { }, Standing, 0, blockMs: 500, keyframeMs: 2000);
        for (uint ms = 0; ms <= 4000; ms += 100)
        {
            pipe.Tick(ms);
            if (ms == 300) { alive = true; pipe.Event(ms, EventKind.EnemySpawn, Spawn()); }
            if (ms == 1200) { open = true; pipe.Event(ms, EventKind.Door, Door()); }
            if (ms == 1500) { alive = false; pipe.Event(ms, EventKind.EnemyGone, new PayloadWriter().Reset().U(5).U(1).Span.ToArray()); }
            pipe.Sample(ms, 0, ms / 1000f, 0, 0, 0, 0, 0, 1, 0);
            if (alive) pipe.Sample(ms, 5, 3, 0, 3, 0, 0, 0, 1, 0);
        }
        pipe.Finish(4000);
        stream.Position = 0;
        return new Timeline(ChunkLog.Open(stream, 13));
    }

    private static (uint, float, bool, bool, ulong?) Standing(Timeline t) => (t.PositionMs, MathF.Round(t.State.Poses[0].X, 2),
        t.State.Poses[5].Present, t.State.Enemies.ContainsKey(5),
        t.State.Objects.TryGetValue((EventKind.Door, 7UL), out var door) ? door[1] : null);

    // A jump lands on the world as it stood at its time, back or forward, across keyframes and into a block that
    // is decoded from the keyframe before it.
    [Fact]
    public void AJumpRestoresTheStateAtItsTimeBackOrForward()
    {
        var timeline = Recorded();
        timeline.Advance(4000, null);
        timeline.Seek(1000);
        Assert.Equal((1000u, 1f, true, true, (ulong?)null), Standing(timeline));
        timeline.Seek(2600);
        Assert.Equal((2600u, 2.6f, false, false, (ulong?)1), Standing(timeline));
        timeline.Seek(1300);
        Assert.Equal((1300u, 1.3f, true, true, (ulong?)1), Standing(timeline));
        timeline.Advance(1600, null);
        Assert.Equal((1600u, 1.6f, false, false, (ulong?)1), Standing(timeline));
        timeline.Seek(0);
        Assert.Equal((0u, 0f, false, false, (ulong?)null), Standing(timeline));

        // A touched scan is put bare once, after the recorded states, when it has none of its own.
        var world = new WorldState();
        world.Objects[(EventKind.Scan, 2UL)] = [1];
        Assert.Equal([(EventKind.Scan, 2UL, false), (EventKind.Scan, 2UL, true), (EventKind.Scan, 3UL, false)],
            PuzzleRebuild.Steps([(EventKind.Scan, 2UL), (EventKind.Scan, 3UL)], world).Select(s => (s.Kind, s.Key, s.Payload != null)));
    }

    // Runs of three kills 3 s apart at most, boss kills, rescues of the nearly gone and wipes are picked, each
    // scored up by the markers from 4 s before it to 1 s after; the best twenty are kept, in time order.
    [Fact]
    public void HighlightsAreKillRunsBossKillsCloseRescuesAndWipesAndMarksJumpAheadOfTheirMoment()
    {
        var analysis = new Analysis(exact: true);
        foreach (var (ms, slot) in new[] { (10_000u, 0), (12_000u, 0), (15_000u, 0), (10_000u, 1), (14_100u, 1) })
            analysis.Kills.Add(new KillLine(ms, slot, 0, 20, 0, true));
        analysis.Kills.Add(new KillLine(30_000, 2, 0, 29, 0, true, 40, 27_000));
        analysis.Rescues.AddRange([new(40_000, 1, 3, 0.2f), new(41_000, 1, 3, 0.5f), new(42_000, 1, -1, 0.1f)]);
        analysis.Wipes.Add(50_000);
        analysis.Markers.AddRange([new(9_000, MarkerKind.Down, 1), new(49_000, MarkerKind.Down, 0), new(60_000, MarkerKind.Chat, 2)]);

        var picked = Highlights.Pick(analysis, data => data == 29);
        Assert.Equal([(10_000u, HighlightKind.MultiKill, 0, 3, 17f), (30_000u, HighlightKind.BossKill, 2, 1, 10f),
            (40_000u, HighlightKind.Rescue, 3, 1, 8f), (50_000u, HighlightKind.Wipe, -1, 0, 20f)],
            picked.Select(h => (h.TimeMs, h.Kind, h.Slot, h.Count, h.Score)));
        // A jump lands 5 s ahead, a boss kill not before the boss came.
        Assert.Equal([5_000u, 27_000u, 35_000u, 45_000u], picked.Select(h => h.JumpMs));
        for (uint i = 0; i < 25; i++) analysis.Wipes.Add(70_000 + i);
        picked = Highlights.Pick(analysis, null);
        Assert.Equal(20, picked.Count);
        Assert.Equal(picked.OrderBy(h => h.TimeMs), picked);
        Assert.Equal([HighlightKind.MultiKill, HighlightKind.Wipe], picked.Select(h => h.Kind).Distinct());

        // Mark jumps: forward past the one under the playhead, back from a fresh landing to the one before it.
        Assert.Equal([4_000L, 44_000L, 55_000L, -1L], new uint[] { 0, 4_050, 44_000, 55_000 }.Select(now => Highlights.MarkLanding(analysis, now, true, -1)));
        Assert.Equal(4_000L, Highlights.MarkLanding(analysis, 45_000, false, 44_000));
        Assert.Equal(44_000L, Highlights.MarkLanding(analysis, 47_000, false, 44_000));
        Assert.Equal(-1L, Highlights.MarkLanding(analysis, 4_000, false, -1));
        Assert.Equal((1, -1), (Highlights.DownAt(analysis, 9_000), Highlights.DownAt(analysis, 9_001)));
    }

    // What the stats pages show, from a level played through the host: the enemy and weapon figures and the
    // hunting peak from the report, the team's figures folded up to the playing moment and again after a jump back.
    [Fact]
    public void TheStatsPagesFiguresComeFromTheRecordingUpToThePlayingMoment()
    {
        HostRun.Script("player 0 Alice local", "player 1 Bob", "level 31 2 6 8160", "enemy 1 20 12 0 3", "seconds 1.1",
            "shoot 0 1 30", "frames 2", "kill 1 1", "hurt 0 5", "frames 3", "success", "frames 3");
        string path = HostRun.Newest("R31B7");
        var header = ReplayLibrary.Find(HostRun.ReplayFolder, path)!.Header!;
        var analysis = Replayer.Analyse(path, header).Result;
        var report = analysis.Report!;

        var enemy = Assert.Single(report.EnemyTypes());
        // Bob's swing of 700 from behind counts double against the 70 left.
        Assert.Equal((20UL, 1, 1, 0, 1, 1330f), (enemy.DataId, enemy.Appeared, enemy.Killed, enemy.Escaped, enemy.TtkCount, enemy.Overkill));
        Assert.Equal((30f, 0), (report.WeaponsOfSlot(0).Sum(w => w.Damage), report.WeaponsOfSlot(0).Sum(w => w.Kills)));
        Assert.Equal((70f, 1), (report.WeaponsOfSlot(1).Sum(w => w.Damage), report.WeaponsOfSlot(1).Sum(w => w.Kills)));
        // The Weapons page's row: Alice's main weapon by its archetype's name, with its shot and hit.
        var carbine = Assert.Single(report.WeaponsOfSlot(0));
        Assert.Equal((1, 1, 1), (carbine.Wielded, carbine.Shots, carbine.Hits));
        Assert.Equal("Carbine", GearTypeNames.Name(header.Players[0].Loadout, ForgeReplay.Recorded.LineIndex(carbine.Wielded)));
        Assert.True(report.Danger(out _, out int hunters));
        Assert.Equal(1, hunters);

        var clock = new StatsClock(analysis);
        Assert.True(clock.Advance(uint.MaxValue));
        var (alice, bob) = (clock.Players[0], clock.Players[1]);
        Assert.Equal((30f, 0, 5f, 1, 1), (alice.BulletDamage, alice.Kills, alice.DamageTaken, alice.Rays, alice.BulletHits));
        Assert.Equal((70f, 1, 0f), (bob.MeleeDamage, bob.Kills, bob.DamageTaken));
        Assert.False(clock.Advance(uint.MaxValue));
        Assert.True(clock.Advance(0));
        Assert.Equal((0f, 0), (clock.Players[0].BulletDamage, clock.Players[1].Kills));
    }
}
