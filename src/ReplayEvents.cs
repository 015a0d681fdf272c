using System.Collections.Generic;

namespace ForgeReplay;

internal readonly record struct ScanSpan(
    ulong Key,
    uint FromMs,
    long DoneMs,
    int Slots);

internal readonly record struct TerminalSpan(
    ulong Key,
    int Slot,
    uint FromMs,
    uint ToMs);

internal readonly record struct ObjectiveSpan(
    int Layer,
    uint FromMs,
    uint ToMs);

internal sealed class WaveStat
{
    internal uint StartMs;
    internal uint EndMs;
    internal ulong WaveId;
    internal ulong SettingsId;
    internal ulong PopulationId;
    internal bool Ended;
    internal int Spawned;
    internal int Killed;
    internal int Downs;
    internal float DamageTaken;
}

/// <summary>
/// A step plot. Two readings that land within MinGapMs of each other collapse into one: the later value
/// replaces the earlier one.
/// </summary>
internal sealed class Series
{
    internal readonly List<uint> Times = new();
    internal readonly List<short> Values = new();

    internal uint MinGapMs = 1000;

    internal void Add(uint ms, int value)
    {
        // The subtraction is unsigned, so a reading earlier than the last one wraps to a huge gap
        // and gets appended, not merged.
        if (Times.Count > 0 && ms - Times[^1] < MinGapMs)
        {
            Values[^1] = (short)value;
            return;
        }

        Times.Add(ms);
        Values.Add((short)value);
    }

    internal int At(uint ms)
    {
        // Stays -1 when the plot is empty or ms precedes the first reading.
        int current = -1;

        // Stops at the first later time, relying on Times ascending.
        for (int i = 0; i < Times.Count && Times[i] <= ms; i++)
            current = Values[i];

        return current;
    }
}
