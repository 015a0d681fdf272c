/*
 * Tests the playback clock's speed steps, sound tiers and bounded position, and the host packet
 * path, where a Writer collects records, Seal turns them into bytes and HostLink.Read hands each
 * back to an IRecords sink. The packet tests check the values read back, including age offsets,
 * and that damaged bytes deliver nothing.
 */
using ForgeReplay;
using Xunit;

namespace ForgeReplay.Tests;

public class ClockAndLinkTests
{
    [Fact]
    public void SpeedStepsStopAtBothEndsAndSetTheSoundTier()
    {
        var clock = new PlaybackClock(1000);
        // From 1x one step up gives 2x, and large steps clamp at 8x at the top and 0.25x at the
        // bottom.
        clock.ChangeSpeed(1);
        Assert.Equal(2f, clock.Speed);
        clock.ChangeSpeed(10);
        Assert.Equal(8f, clock.Speed);
        clock.ChangeSpeed(-10);
        Assert.Equal(0.25f, clock.Speed);
        // Tiers fall as speed rises: 0.25x and 2x keep all sound, 4x keeps key sounds only and 8x
        // mutes.
        Assert.Equal(
            [SoundTier.All, SoundTier.All, SoundTier.KeyOnly, SoundTier.Mute],
            new[] { 0.25f, 2f, 4f, 8f }.Select(PlaybackClock.Tier));
    }

    [Fact]
    public void StepSeekAndAdvanceStayWithinTheRecording()
    {
        var clock = new PlaybackClock(1000);
        clock.Step(-1);
        Assert.Equal(0u, clock.PositionMs);
        clock.Step(1);
        Assert.Equal(PlaybackClock.StepMs, clock.PositionMs);
        clock.Play();
        clock.ChangeSpeed(1);                   // 2x
        clock.Advance(0.1f);
        // The expected 233 is the StepMs reached by the earlier step plus 0.1 s of real time at
        // 2x, which is 200 ms, so it holds while StepMs is 33.
        Assert.Equal(233u, clock.PositionMs);
        clock.Step(1);                          // a step pauses
        Assert.False(clock.Playing);
        clock.Seek(5000);
        Assert.Equal(1000u, clock.PositionMs);
        clock.Step(1);
        Assert.Equal(1000u, clock.PositionMs);
        clock.Play();                           // nothing to play at the end
        Assert.False(clock.Playing);
        clock.Seek(900);
        clock.Play();
        // Speed is still 2x here, so 1 s would move 2000 ms past 900; the position clamps to the
        // 1000 ms length instead.
        clock.Advance(1f);                      // reaching the end clamps and stops
        Assert.Equal((1000u, false), (clock.PositionMs, clock.Playing));
    }

    private sealed class Sink : HostLink.IRecords
    {
        internal readonly List<object> Got = new();
        public void OnHit(in HostHit hit) => Got.Add(hit);
        public void OnWake(in HostWake wake) => Got.Add(wake);
        /// <summary>
        /// Keeps the mask and three chosen totals as one tuple, so a snapshot can be compared by
        /// value after the span is gone.
        /// </summary>
        public void OnSnapshot(int mask, ReadOnlySpan<HostTotals> totals) => Got.Add((mask, totals[0].Kills, totals[2].Supplied, totals[1].Kills));
        public void OnHurt(in HostHurt hurt) => Got.Add(hurt);
        public void OnSupply(in HostSupply supply) => Got.Add(supply);
        public void OnPack(in HostPack pack) => Got.Add(pack);
        public void OnRay(in HostRay ray) => Got.Add(ray);
    }

    [Fact]
    public void HostPacketReadsBackWithOffsetsFromTheOldestRecord()
    {
        var w = new HostLink.Writer();
        w.Hit(new HostHit(513, 2, 3, 1, true, true, 125, 70000, 450, 300));
        w.Wake(new HostWake(7, true, false, 3, 2, 9, true, 1025, 120));
        w.Snapshot(0b101, [new HostTotals { Kills = 4 }, default, new HostTotals { Supplied = 2 }, default]);
        w.Hurt(new HostHurt(1, 5, -1, 40, 990, 0));
        w.Supply(new HostSupply(0, 3, 2, 10));
        w.Pack(new HostPack(2, 20));
        w.Ray(new HostRay(3, true, 30));
        var sink = new Sink();
        Assert.True(HostLink.Read(w.Seal(), sink));
        Assert.True(w.Empty);
        // Each record's last field is written as an age and read back as an offset from the oldest
        // record: the Hit's 300 is the oldest and reads 0, the Wake's 120 reads 300 - 120 = 180,
        // and the Hurt's 0 reads 300.
        Assert.Equal<object>([
            new HostHit(513, 2, 3, 1, true, true, 125, 70000, 450, 0),
            new HostWake(7, true, false, 3, 2, 9, true, 1025, 180),
            (0b101, 4u, 2u, 0u),
            new HostHurt(1, 5, -1, 40, 990, 300),
            new HostSupply(0, 3, 2, 290),
            new HostPack(2, 280),
            new HostRay(3, true, 270),
        ], sink.Got);
    }

    [Fact]
    public void DamagedHostPacketsAreRefusedWhole()
    {
        var w = new HostLink.Writer();
        w.Pack(new HostPack(1, 5));
        w.Ray(new HostRay(0, false, 5));
        var good = w.Seal();
        var sink = new Sink();
        Assert.False(HostLink.Read(good[..^1], sink));          // the last age is cut off
        Assert.False(HostLink.Read([.. good, 99], sink));       // a record kind no writer makes
        Assert.False(HostLink.Read([0, .. good[1..]], sink));   // not a data packet
        Assert.False(HostLink.Read([HostLink.DataPacket], sink));
        // No bad packet delivered anything to the sink, so Read checks the whole packet before
        // calling back for any record.
        Assert.Empty(sink.Got);
    }
}
