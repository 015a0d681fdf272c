using System.Text;
using BepInEx.Logging;
using ForgeCore;
using ForgeReplay;
using Xunit;

namespace ForgeReplay.Tests;

// Host sharing: the host's own players' records go out on the plug-in's net channel; on the peer's side they come
// in, land in the peer's recording as host rows, and the peer's analysis counts them as the host's own figures.
[Collection("Static")]
public class HostShareTests
{
    // This process joins a net folder as peer 8 of host 7; 9 is another peer. Or it is host 7, and peer 8 has
    // opened the plug-in's channel. The packet files are written in ForgeCore's layout: uint32 length, kind (1 hello,
    // 3 channel, 4 data), sender, is-host, then the channel, content tag and, for data, bytes name (uint16-prefixed
    // UTF-8), version (int32) and payload.
    private sealed class NetGame : IDisposable
    {
        private static readonly byte[] Channel = [.. Text("EvtaNix.ForgeReplay"), .. Text("frpl-13")];
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "frpl-net-" + Guid.NewGuid().ToString("N"));
        private readonly ulong _master = GameEvents.Master;

        internal NetGame(bool host = false)
        {
            HostRun.Script();
            Directory.CreateDirectory(_folder);
            if (host) { Append(8, 1, []); Append(8, 3, Channel); }
            else { Append(7, 1, []); Append(9, 1, []); }
            Net.Configure(_folder, isHost: host, id: host ? 7UL : 8UL);
        }

        internal void Send(ulong from, byte[] payload) => Append(from, 4, [.. Channel, .. Text("records"), 3, 0, 0, 0, .. payload]);

        // The record payloads this process (as host 7) has sent.
        internal List<byte[]> Sent()
        {
            var sent = new List<byte[]>();
            using var file = new FileStream(Path.Combine(_folder, "7.pkt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var all = new byte[file.Length];
            file.ReadExactly(all);
            for (int at = 0; at < all.Length; at += 4 + BitConverter.ToInt32(all, at))
            {
                if (all[at + 4] != 4) continue;
                int from = at + 14;
                for (int i = 0; i < 3; i++) from += 2 + BitConverter.ToUInt16(all, from);
                sent.Add(all[(from + 4)..(at + 4 + BitConverter.ToInt32(all, at))]);
            }
            return sent;
        }

        private static byte[] Text(string s) => [(byte)Encoding.UTF8.GetByteCount(s), 0, .. Encoding.UTF8.GetBytes(s)];

        private void Append(ulong from, byte kind, byte[] body)
        {
            byte[] packet = [.. BitConverter.GetBytes(10 + body.Length), kind, .. BitConverter.GetBytes(from), (byte)(from == 7 ? 1 : 0), .. body];
            using var file = new FileStream(Path.Combine(_folder, from + ".pkt"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            file.Write(packet);
        }

        public void Dispose()
        {
            Net.Shutdown();
            ForgeCore.Session.IsHost = true;
            GameEvents.SetMaster(_master);
            Directory.Delete(_folder, true);
        }
    }

    [Fact]
    public void HostRecordsOnTheChannelBecomeHostRowsInThePeersRecording()
    {
        using var game = new NetGame();
        var before = HostRun.Recordings();
        HostRun.Script("player 0 Alice local", "player 1 Bob", "level 31 1 0 5150", "enemy 1 20 12 0 3", "frames 2");
        ushort key = Host.Game.EnemiesById[1].GlobalID;
        int entity = EnemyRecorder.EntityOfGlobal(key);
        var hit = new HostHit(key, 0, 0, 0, true, false, 300, 0, 750, 0);
        var w = new HostLink.Writer();
        w.Snapshot(1, [new HostTotals { BulletTenths = 300, Kills = 1 }, default, default, default]);
        w.Hit(hit);
        w.Hit(hit with { Key = (ushort)(key + 100) });     // an enemy this side does not know: no row
        w.Pack(new HostPack(1, 0));
        game.Send(7, w.Seal());
        HostRun.Script("frames 2", "success", "frames 3");

        string path = Assert.Single(HostRun.Recordings().Except(before));
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var timeline = new Timeline(ChunkLog.Open(stream, 13));
        var rows = new List<(ushort, string)>();
        timeline.Advance(timeline.DurationMs, r => { if (r.EventType is >= 104 and <= 112 and not 107 and not 108) rows.Add((r.EventType, Convert.ToHexString(r.Payload!))); });
        string Row(Action<PayloadWriter> write) { var p = new PayloadWriter().Reset(); write(p); return Convert.ToHexString(p.Span); }
        Assert.Equal([
            ((ushort)106, Row(p => HostLink.WriteLink(p, true, 1, [new HostTotals { BulletTenths = 300, Kills = 1 }, default, default, default]))),
            (104, Row(p => HostLink.WriteHit(p, entity, in hit))),
            (110, Row(p => HostLink.WritePack(p, new HostPack(1, 0)))),
        ], rows);
    }

    private sealed class Rays : HostLink.IRecords
    {
        internal readonly List<(int Slot, bool Hit)> Seen = new();
        public void OnRay(in HostRay ray) => Seen.Add((ray.Slot, ray.Hit));
        public void OnHit(in HostHit hit) { }
        public void OnWake(in HostWake wake) { }
        public void OnSnapshot(int mask, ReadOnlySpan<HostTotals> totals) { }
        public void OnHurt(in HostHurt hurt) { }
        public void OnSupply(in HostSupply supply) { }
        public void OnPack(in HostPack pack) { }
    }

    // On the host, the shot its own player fires goes to the peers as a ray that struck; another player's does not.
    [Fact]
    public void TheHostsOwnShotGoesToThePeersAsARay()
    {
        using var game = new NetGame(host: true);
        HostRun.Script("player 0 Alice local", "player 1 Bob", "level 31 1 0 5152", "enemy 1 20 12 0 3", "frames 2",
            "shoot 1 1 25", "shoot 0 1 30", "seconds 0.5", "success", "frames 3");
        var rays = new Rays();
        foreach (var payload in game.Sent()) Assert.True(HostLink.Read(payload, rays));
        Assert.Equal([(0, true)], rays.Seen);
    }

    [Fact]
    public void OnlyTheHostsPacketsWhileRecordingAreTakenAndAMalformedOneIsDroppedAndLoggedOnce()
    {
        using var game = new NetGame();
        int Dropped() => Net.Drops.GetValueOrDefault("replay-sync-malformed");
        int before = Dropped();
        byte[] bad = [HostLink.DataPacket, 99];
        game.Send(7, bad);                                   // not recording yet
        HostRun.Script("frames 2", "player 0 Alice local", "level 31 1 0 5151");
        game.Send(9, bad);                                   // not from the host
        game.Send(7, bad);
        game.Send(7, bad);
        HostRun.Script("frames 2", "success", "frames 3");
        Assert.Equal(2, Dropped() - before);
        Assert.Single(ManualLogSource.Lines, l => l.Contains("A malformed host record packet was dropped."));
    }

    // Host rows taken as the peer's analysis reads them: a lethal hit before or after this side sees the enemy go
    // makes an exact kill either way, and a later totals block that holds the streamed figures adds nothing.
    [Fact]
    public void ThePeersAnalysisCountsTheHostsFiguresOnce()
    {
        var analysis = new Analysis(exact: false) { RecorderSlot = 1 };
        void Take(uint ms, ushort kind, Action<PayloadWriter> write)
        {
            var p = new PayloadWriter().Reset();
            write(p);
            byte[] payload = p.Span.ToArray();
            analysis.Take(ms, kind, new PayloadReader(payload), payload);
        }
        Take(100, 106, p => HostLink.WriteLink(p, true, 1, new HostTotals[4]));
        Take(200, 104, p => HostLink.WriteHit(p, 4, new HostHit(1, 0, 0, 0, false, false, 300, 0, 0, 0)));
        Take(300, 104, p => HostLink.WriteHit(p, 4, new HostHit(1, 1, 0, 0, true, true, 700, 0, 0, 0)));
        Take(350, 2, p => p.U(4).U(1));
        Take(400, 2, p => p.U(5).U(1));
        Take(500, 104, p => HostLink.WriteHit(p, 5, new HostHit(2, 0, 0, 0, true, false, 250, 0, 0, 0)));
        Take(600, 106, p => HostLink.WriteLink(p, true, 1,
            [new HostTotals { BulletTenths = 550, MeleeTenths = 700, Kills = 2, Landed = 3, Backstabs = 1 }, default, default, default]));

        var alice = analysis.Players[0];
        Assert.Equal((55f, 70f, 2, 3, 1, 0u), (alice.BulletDamage, alice.MeleeDamage, alice.Kills, alice.Landed, alice.Backstabs, alice.EstimatedKinds));
        Assert.Equal([(350u, 4, 1, true), (400u, 5, 0, true)], analysis.Kills.Select(k => (k.TimeMs, k.Entity, k.Kind, k.Exact)));
    }
}
