namespace ForgeReplay;

using System;
using System.Collections.Generic;
using System.Linq;
using ForgeCore;

/// <summary>The chunk types of a recording file. A delta chunk is Data to the reader and Live to the writer.</summary>
internal static class ChunkType
{
    internal const ushort Header = 0, Data = 1, Live = 1, Final = 2, Summary = 3;
}

/// <summary>How a run ended.</summary>
public enum Outcome : byte
{
    /// <summary>
    /// Decode rejects any byte above Fail's 3, so a new outcome goes after Fail and that check
    /// moves with it.
    /// </summary>
    Interrupted = 0,

    Abort = 1,

    Success = 2,

    Fail = 3,

    Left = Abort,

    Failed = Fail,
}

/// <summary>What a run ended as, and how a recording's file says it.</summary>
internal sealed class RunSummary
{
    /// <summary>How the run stood when it was written.</summary>
    internal Outcome Outcome { get; init; }

    /// <summary>Run time in milliseconds.</summary>
    internal uint DurationMs { get; init; }

    /// <summary>Unix time in milliseconds (wall clock) at recording start.</summary>
    internal long StartUnixMs { get; init; }

    /// <summary>Unix time in milliseconds at which the recording ended.</summary>
    internal long EndUnixMs { get; init; }

    /// <summary>Per-player figures.</summary>
    internal PlayerStats[] Players { get; init; } = Array.Empty<PlayerStats>();

    /// <summary>What the recorder itself did this run.</summary>
    internal RecordingHealth Health { get; init; } = new();

    /// <summary>Writes the footer.</summary>
    /// <remarks>
    /// Outcome is one byte and comes first, so a reader can tell how the run
    /// ended without having read the rest.
    /// </remarks>
    internal byte[] Encode()
    {
        // A bound rather than an exact allowance.
        var capacity = 32 + Players.Length * 10 * 10 + RecordingHealth.MaxBytes;
        // This allows ten per-player fields at up to ten bytes each, plus the health bound. Two
        // players give 32 + 200 + 460 = 692 bytes.
        var bytes = new byte[capacity];
        var at = 0;
        bytes[at++] = (byte)Outcome;
        Compact.WriteVar(bytes, ref at, DurationMs);
        Compact.WriteVarSigned(bytes, ref at, StartUnixMs);
        Compact.WriteVarSigned(bytes, ref at, EndUnixMs);
        // Decode refuses a count above four, so a longer Players array writes a footer that cannot
        // be read back.
        Compact.WriteVar(bytes, ref at, (ulong)Players.Length);
        foreach (var stats in Players)
        {
            // The field order here must match Decode's initializer, which reads them in this same
            // sequence.
            Compact.WriteVar(bytes, ref at, (ulong)stats.Rays);
            Compact.WriteVar(bytes, ref at, (ulong)stats.RayHits);
            Compact.WriteVar(bytes, ref at, (ulong)stats.Kills);
            Compact.WriteVar(bytes, ref at, (ulong)stats.Downs);
            Compact.WriteVar(bytes, ref at, (ulong)stats.Revives);
            Compact.WriteVar(bytes, ref at, (ulong)stats.Packs);

            // Damage in tenths of a point, rounded.
            Tenths(bytes, ref at, stats.BulletDamage);
            Tenths(bytes, ref at, stats.MeleeDamage);
            Tenths(bytes, ref at, stats.ExplosionDamage);
            Tenths(bytes, ref at, stats.DamageTaken);
        }
        // Health comes last, and Decode rejects any bytes left after it.
        Health.Write(bytes, ref at);
        // Trims the bound down to the bytes actually written.
        return bytes.AsSpan(0, at).ToArray();
    }

    /// <summary>Reads one back, or throws <see cref="FormatException"/> on a malformed footer.</summary>
    internal static RunSummary Decode(byte[] data)
    {
        var at = 0;
        if (data.Length == 0)
            throw new FormatException("The footer is empty.");
        var outcome = (Outcome)data[at++];
        if ((byte)outcome > (byte)Outcome.Fail)
            throw new FormatException($"The outcome {(byte)outcome} is unknown.");
        // A duration past uint range throws OverflowException from the checked cast, not
        // FormatException.
        var duration = checked((uint)Compact.ReadVar(data, ref at));
        var start = Compact.ReadVarSigned(data, ref at);
        var end = Compact.ReadVarSigned(data, ref at);
        var n = Compact.ReadVar(data, ref at);
        // Checked before the array is built, so a corrupt count cannot allocate a huge array.
        if (n > 4)
            throw new FormatException($"The footer lists {n} players.");
        var players = new PlayerStats[n];
        for (var i = 0; i < players.Length; i++)
        {
            // Object initializers run in written order, so these reads follow the order Encode
            // wrote them in.
            players[i] = new PlayerStats
            {
                Rays = Int(data, ref at), RayHits = Int(data, ref at),
                Kills = Int(data, ref at), Downs = Int(data, ref at),
                Revives = Int(data, ref at), Packs = Int(data, ref at),
                BulletDamage = (float)Compact.ReadVar(data, ref at) / 10f,
                MeleeDamage = (float)Compact.ReadVar(data, ref at) / 10f,
                ExplosionDamage = (float)Compact.ReadVar(data, ref at) / 10f,
                DamageTaken = (float)Compact.ReadVar(data, ref at) / 10f,
            };
        }
        var health = RecordingHealth.Read(data, ref at);
        // Bytes left after the health block make the footer malformed rather than being ignored.
        if (at != data.Length)
            throw new FormatException($"The footer has {data.Length - at} unread bytes.");
        return new RunSummary
        {
            Outcome = outcome, DurationMs = duration,
            StartUnixMs = start, EndUnixMs = end, Players = players, Health = health,
        };
    }

    /// <summary>Builds a summary from a run's counted figures.</summary>
    internal static RunSummary Of
        (
            Outcome outcome, uint durationMs, long startUnixMs, long endUnixMs,
            Analysis counted, RecordingHealth health
        )
        => new()
        {
            Outcome = outcome, DurationMs = durationMs, StartUnixMs = startUnixMs, EndUnixMs = endUnixMs,
            Players = counted.Players, Health = health,
        };

    /// <summary>
    /// Stores the value times ten, rounded by MathF.Round's default to-even midpoint rule. 12.34
    /// gives 123, 0.25 gives 2, and any negative value gives 0.
    /// </summary>
    private static void Tenths(byte[] bytes, ref int at, float value)
        => Compact.WriteVar(bytes, ref at, (ulong)Math.Max(0L, (long)MathF.Round(value * 10f)));

    /// <summary>
    /// Values above int.MaxValue throw OverflowException.
    /// </summary>
    private static int Int(byte[] data, ref int at)
        => checked((int)Compact.ReadVar(data, ref at));
}

/// <summary>
/// What the recorder did this run: everything it mangled or lost.
/// </summary>
internal sealed class RecordingHealth
{
    /// <summary>Frame time, in milliseconds, from which a frame counts as a hitch.</summary>
    internal const double HitchMs = 100;

    /// <summary>How many hitches are kept, earliest first.</summary>
    internal const int HitchKept = 16;

    /// <summary>Upper bound on the bytes <see cref="Write"/> produces.</summary>
    internal const int MaxBytes = 460;

    /// <summary>Samples the writer had to drop.</summary>
    internal int LostSamples;

    /// <summary>Whole events that never reached the ring buffer.</summary>
    internal int LostEvents;

    /// <summary>Recorders that answered an identity and then failed to build.</summary>
    internal int HookFailures;

    /// <summary>Largest backlog the writer thread fell behind by.</summary>
    internal int MaxQueue;

    /// <summary>Frames at or above <see cref="HitchMs"/>.</summary>
    internal int Hitches;

    /// <summary>Upper edges of the frame-time buckets, in milliseconds.</summary>
    internal static readonly double[] Edges = { 8, 12, 17, 25, 34, 50, 100, double.MaxValue };

    /// <summary>
    /// There is one count per Edges entry. Bucket i holds frames below Edges[i] and at or above the
    /// edge before it.
    /// </summary>
    internal readonly int[] Bins = new int[8];
    internal readonly List<(uint at, uint ms)> HitchList = new();

    internal void Frame(uint nowMs, double frameMs)
    {
        // 16.7 ms lands in bucket 2 (edge 17), while exactly 17 ms moves up to bucket 3.
        var bin = 0;
        while (frameMs >= Edges[bin])
            bin++;
        Bins[bin]++;

        // 100 is both a bucket edge and HitchMs, so for finite frame times the last bucket holds
        // exactly the frames counted as hitches.
        if (frameMs < HitchMs)
            return;
        Hitches++;
        // Hitches keeps counting after the list is full; only the first 16 get a time and a
        // length.
        if (HitchList.Count < HitchKept)
            HitchList.Add((nowMs, (uint)Math.Min(frameMs, uint.MaxValue)));
    }

    internal int Frames
        => Bins.Sum();

    /// <summary>The smallest upper edge below which at least the given share of all frames fall.</summary>
    /// <remarks>
    /// An upper edge, so "p99 33" reads "99% of frames were 33 ms or less".
    /// </remarks>
    internal double Percentile(double share)
    {
        // An empty histogram reports 0.
        var frames = Frames;
        if (frames == 0)
            return 0;
        var running = 0;
        for (var i = 0; i < Bins.Length; i++)
        {
            running += Bins[i];
            // With 100 frames, 99 of them in buckets 0 to 3, share 0.99 stops at bucket 3 and
            // returns 34. The last bucket has no finite edge, so its lower edge, 100, is returned
            // instead.
            if (running >= share * frames)
                return i == Bins.Length - 1 ? HitchMs : Edges[i];
        }

        // Reached only when share is above 1 or NaN.
        return HitchMs;
    }

    /// <summary>
    /// Four counters, 8 bins, the hitch total, the list count and 16 pairs make 46 varints;
    /// MaxBytes is 46 times ten. The order must match Read.
    /// </summary>
    internal void Write(byte[] bytes, ref int at)
    {
        Compact.WriteVar(bytes, ref at, (ulong)LostSamples);
        Compact.WriteVar(bytes, ref at, (ulong)LostEvents);
        Compact.WriteVar(bytes, ref at, (ulong)HookFailures);
        Compact.WriteVar(bytes, ref at, (ulong)MaxQueue);
        foreach (var bin in Bins)
            Compact.WriteVar(bytes, ref at, (ulong)bin);
        Compact.WriteVar(bytes, ref at, (ulong)Hitches);
        // The count comes before the pairs so Read knows how many to take.
        Compact.WriteVar(bytes, ref at, (ulong)HitchList.Count);
        foreach (var (spikeAt, spikeMs) in HitchList)
        {
            Compact.WriteVar(bytes, ref at, spikeAt);
            Compact.WriteVar(bytes, ref at, spikeMs);
        }
    }

    internal static RecordingHealth Read(byte[] data, ref int at)
    {
        var health = new RecordingHealth
        {
            LostSamples = ReadCount(data, ref at), LostEvents = ReadCount(data, ref at),
            HookFailures = ReadCount(data, ref at), MaxQueue = ReadCount(data, ref at),
        };
        for (var i = 0; i < health.Bins.Length; i++)
            health.Bins[i] = ReadCount(data, ref at);
        health.Hitches = ReadCount(data, ref at);
        var kept = ReadCount(data, ref at);
        // Capped at HitchKept before any pair is read, matching what Frame can keep.
        if (kept > HitchKept)
            throw new FormatException($"The footer lists {kept} frame hitches.");
        for (var i = 0; i < kept; i++)
            health.HitchList.Add(checked(((uint)Compact.ReadVar(data, ref at), (uint)Compact.ReadVar(data, ref at))));
        return health;
    }

    internal static int ReadCount(byte[] d, ref int a) => checked((int)Compact.ReadVar(d, ref a));
}
