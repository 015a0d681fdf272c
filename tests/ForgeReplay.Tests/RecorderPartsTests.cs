using ForgeCore;
using ForgeReplay;
using UnityEngine;
using Xunit;

namespace ForgeReplay.Tests;

// Recorder parts no job test covers, each driven through the host example: the settled side of an enemy hit
// (Hooks.SettleLeave), the local player's body layers (BodyRecorder.Local), and a model ForgeVisual shows
// (ShownRecorder.Model, replayed by ShownPlayback).
[Collection("Static")]
public class RecorderPartsTests
{
    // The events of the newest recording made since `before`, read as Timeline reads them, and its footer.
    private static (List<Record> Events, RunSummary? Summary, string File) Recorded(string[] before)
    {
        var path = HostRun.Recordings().Except(before).OrderBy(File.GetLastWriteTimeUtc).Last();
        using var stream = File.OpenRead(path);
        var log = ChunkLog.Open(stream, ReplayHeader.FormatVersion);
        var events = new List<Record>();
        foreach (var chunk in log.Chunks.Where(c => c.Type is ChunkType.Data or ChunkType.Final))
        {
            var body = log.Read(chunk);
            SampleDecoder.Events(body, body.Length, chunk.StartMs, events.Add);
        }
        return (events, ReplayLibrary.One(path, false, false).Summary, Path.GetFileName(path));
    }

    [Fact]
    public void HostSettlesTheLocalPlayersHitAndCountsItInItsTotals()
    {
        var before = HostRun.Recordings();
        HostRun.Script("player 0 Alice local", "level 31 1 0 7001", "enemy 1 20 12 0 3", "frames 5", "shoot 0 1 30", "kill 1 0", "frames 5");
        Span<HostTotals> totals = stackalloc HostTotals[4];
        PlayerRecorder.SnapshotTotals(totals);
        HostRun.Script("leave", "frames 5");

        var (events, summary, _) = Recorded(before);
        var hits = events.Where(e => e.EventType == 3).Select(e => EnemyHurtEvent.Read(new PayloadReader(e.Payload!)))
            .Select(h => (h.Kind, h.Attacker, h.Settled, h.Taken, h.Lethal, h.Overkill));
        // The shot takes 30; the melee blow takes the 70 left and is lethal, the rest overkill.
        Assert.Equal([(0, 0UL, true, 30f, false, 0f), (1, 0UL, true, 70f, true, 630f)], hits);
        // What the host sends its peers, and the footer, both count them.
        Assert.Equal((300u, 700u, 1u), (totals[0].BulletTenths, totals[0].MeleeTenths, totals[0].Kills));
        Assert.Equal((30f, 70f, 1), (summary!.Players[0].BulletDamage, summary.Players[0].MeleeDamage, summary.Players[0].Kills));
    }

    [Fact]
    public void LocalBodyLayersAreWrittenAndGoingDownChangesTheFullBody()
    {
        var before = HostRun.Recordings();
        HostRun.Script("player 0 Alice local", "level 31 1 0 7002", "frames 10", "hurt 0 1000", "frames 10", "leave", "frames 5");

        var fullBody = Recorded(before).Events
            .Where(e => e.EventType == EventKind.BodyState)
            .Select(e => new PayloadReader(e.Payload!))
            .Where(r => r.U() == BodyStates.Key(0, BodyStates.FullBody))
            .Select(r => (int)r.S()).ToList();
        // Standing with nothing in hand, then the fall of going down.
        Assert.Equal(BodyStates.FullBodyState(BodyStates.RifleFamily, 0), fullBody[0]);
        Assert.Contains(BodyStates.Dead, fullBody);
    }

    [Fact]
    public void AModelForgeVisualShowsIsRecordedAndShownAgainInPlayback()
    {
        var before = HostRun.Recordings();
        HostRun.Script("player 0 Alice local", "level 31 1 0 7003", "frames 2");
        var model = ForgeVisual.Models.Get("ht2_crate")!.Spawn(new Vector3(13f, 0f, 4f), Quaternion.identity, null)!;
        HostRun.Script("frames 6");
        model.transform.position = new Vector3(14f, 0f, 4f);
        HostRun.Script("frames 6", "leave", "frames 5");
        UnityEngine.Object.Destroy(model);

        var (events, _, file) = Recorded(before);
        var name = events.Where(e => e.EventType == ShownLog.Name)
            .Select(e => ShownCodec.ReadName(new PayloadReader(e.Payload!))).Single(n => n.Text == "ht2_crate").Id;
        var rows = events.Where(e => e.EventType == ShownLog.Model)
            .Select(e => ShownCodec.ReadModel(new PayloadReader(e.Payload!))).Where(m => m.Name == name).ToList();
        Assert.Equal([13f, 14f], rows.Select(m => m.X).Distinct());
        Assert.All(rows, m => Assert.Equal(ShownCodec.ModelPresent, m.Phase));

        var spawned = ForgeVisual.Models.Spawned.Count;
        // Once the replay plays (its analysis in), a jump to the end has ForgeVisual spawn the model where it last stood.
        var played = HostRun.Script("control play " + file, "frames 1");
        for (var i = 0; i < 20 && !ReplayControl.State().StartsWith("playing"); i++) played += HostRun.Script("frames 2");
        played += HostRun.Script("control jump 5000", "frames 2", "control exit", "frames 5");
        var again = ForgeVisual.Models.Spawned.Skip(spawned).Where(b => b.name == "ht2_crate").ToList();
        Assert.True(again.Count == 1, played);
        Assert.Equal(new Vector3(14f, 0f, 4f), again[0].transform.position);
    }
}
