using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ForgeReplay;

// rating.forge: how long a run must last to be rated, how many dimensions a member needs, the grades
// from best to worst with the score each starts at, and per metric the range its value is scored over.
internal sealed class RatingTable
{
    internal readonly record struct Grade(string Name, double From);

    internal double MinSeconds { get; private init; }
    internal int MinDimensions { get; private init; }
    internal Grade[] Grades { get; private init; } = [];

    // Per RatingMetrics.All row: the value that scores 0 and the value that scores 1, turned
    // round for a metric where lower is better.
    private (double Low, double High)[] _ranges = [];

    private static readonly JsonDocumentOptions Options = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// <summary>Throws JsonException on malformed JSON and FormatException on a missing entry.</summary>
    internal static RatingTable Parse(string text)
    {
        using var json = JsonDocument.Parse(text, Options);
        var root = json.RootElement;
        var metrics = Need(root, "metrics");
        var table = new RatingTable
        {
            MinSeconds = Need(root, "minSeconds").GetDouble(),
            MinDimensions = Need(root, "minDimensions").GetInt32(),
            Grades = Need(root, "grades").EnumerateArray()
                .Select(g => new Grade(Need(g, "name").GetString() ?? "", Need(g, "from").GetDouble())).ToArray(),
            _ranges = RatingMetrics.All.Select(m => Need(metrics, m.Key))
                .Select(r => (Need(r, "low").GetDouble(), Need(r, "high").GetDouble())).ToArray(),
        };
        if (table.Grades.Length == 0) throw new FormatException("rating.forge lists no grades.");
        return table;
    }

    private static JsonElement Need(JsonElement e, string name) =>
        e.TryGetProperty(name, out var value) ? value : throw new FormatException($"rating.forge has no \"{name}\".");

    // 0 at Low, 1 at High, clamped; a metric where lower is better scores 1 at Low.
    internal double Score(int metric, double value)
    {
        var (low, high) = _ranges[metric];
        var share = high == low ? 0 : Math.Clamp((value - low) / (high - low), 0, 1);
        return RatingMetrics.All[metric].LowerIsBetter ? 1 - share : share;
    }

    // The first grade, best first, whose start the score reaches; the last grade otherwise.
    internal int GradeOf(double score)
    {
        var index = Array.FindIndex(Grades, g => score >= g.From);
        return index < 0 ? Grades.Length - 1 : index;
    }
}

/// <summary>One member's measured values in one recording, a row per RatingMetrics.All entry; null
/// where the recording cannot tell.</summary>
internal sealed class MemberValues
{
    public double?[] Values { get; set; } = new double?[RatingMetrics.All.Length];
    public bool[] Estimated { get; set; } = new bool[RatingMetrics.All.Length];

    private void Set(string key, double? value, bool estimated)
    {
        var i = RatingMetrics.IndexOf(key);
        Values[i] = value;
        Estimated[i] = estimated;
    }

    /// <summary>Rates a minute of the run; taken damage counts in full health bars, so an exact
    /// and an estimated figure mean the same.</summary>
    internal static MemberValues Read(Analysis analysis, int slot, uint durationMs, float fullHealth)
    {
        var p = analysis.Players[slot & 3];
        var report = analysis.Report;
        // A zero duration would make every rate infinite.
        var minutes = Math.Max(1u, durationMs) / 60000.0;
        var values = new MemberValues();
        values.Set("damagePerMinute", analysis.DamageKnown(slot) ? (p.BulletDamage + p.MeleeDamage + p.ExplosionDamage) / minutes : null,
            p.Estimated(StatKind.Bullet) || p.Estimated(StatKind.Melee) || p.Estimated(StatKind.Explosion));
        values.Set("killsPerMinute", analysis.KillsKnown(slot) ? p.Kills / minutes : null, p.Estimated(StatKind.Kill));
        values.Set("weakShare", analysis.HitsKnown(slot) && p.Landed > 0 ? (double)p.Weak / p.Landed : null,
            p.Estimated(StatKind.Weak) || p.Estimated(StatKind.Landed));
        var exact = analysis.HurtExact(slot);
        double? taken = exact ? fullHealth > 0f ? p.DamageTaken / fullHealth : null
            : analysis.Estimable(StatKind.TakenShare, slot) ? p.TakenShare : null;
        values.Set("takenPerMinute", taken / minutes, !exact);
        values.Set("downsPerMinute", p.Downs / minutes, p.Estimated(StatKind.Down));
        values.Set("rescuesPerMinute", p.Rescues > 0 || analysis.Estimable(StatKind.Rescue, slot) ? p.Rescues / minutes : null,
            p.Estimated(StatKind.Rescue));
        values.Set("gavePerMinute", report == null ? null : (report.Gave[slot, 0] + report.Gave[slot, 1] + report.Gave[slot, 2]) / minutes, false);
        // Terminals used, doors opened and scans stood in.
        values.Set("interactionsPerMinute", report == null ? null
            : (analysis.TerminalUses.Count(t => t.Slot == slot) + report.Doors.Count(d => d.Slot == slot)
                + report.Scans.Count(s => (s.Slots >> slot & 1) != 0)) / minutes, false);
        return values;
    }
}

/// <summary>One dimension's score from 0 to 1, null when none of its metrics is known.</summary>
internal sealed class DimensionScore
{
    internal double? Score;
    internal bool Estimated;
}

internal sealed class MemberRating
{
    /// <summary>Index into the table's grades, or -1 with too few dimensions known.</summary>
    internal int Grade;
    /// <summary>The mean of the known dimensions, from 0 to 1.</summary>
    internal double? Score;
    internal DimensionScore[] Dimensions = [];
    internal RatingState State;

    // A dimension scores the mean of its known metrics, and the total the mean of the known dimensions.
    internal static MemberRating Rate(RatingTable table, MemberValues values)
    {
        var dimensions = new DimensionScore[RatingMetrics.Dimensions.Length];
        for (var d = 0; d < dimensions.Length; d++)
        {
            var scores = new List<double>();
            var estimated = false;
            // A cached row from before a metric was added is shorter, and lacks that metric.
            for (var i = 0; i < RatingMetrics.All.Length && i < values.Values.Length; i++)
            {
                if (RatingMetrics.All[i].Dimension != d || values.Values[i] is not double value) continue;
                scores.Add(table.Score(i, value));
                estimated |= values.Estimated[i];
            }
            dimensions[d] = new DimensionScore { Score = scores.Count > 0 ? scores.Average() : null, Estimated = estimated };
        }
        var known = dimensions.Where(x => x.Score != null).Select(x => x.Score!.Value).ToList();
        var rated = known.Count > 0 && known.Count >= table.MinDimensions;
        return new MemberRating
        {
            Dimensions = dimensions,
            Score = known.Count > 0 ? known.Average() : null,
            State = rated ? RatingState.Rated : RatingState.TooFewDimensions,
            Grade = rated ? table.GradeOf(known.Average()) : -1,
        };
    }
}

/// <summary>member-ratings.json: the members' values per recording file name, with the
/// fingerprint (size and write time) of the file they were read from.</summary>
internal sealed class RatingCache
{
    internal sealed class Entry
    {
        public string Fingerprint { get; set; } = "";
        public uint DurationMs { get; set; }
        public Dictionary<int, MemberValues> Members { get; set; } = new();
    }

    public Dictionary<string, Entry> Recordings { get; set; } = new();

    private static readonly JsonSerializerOptions Options = new() { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

    // A damaged cache starts again empty; its recordings are simply rated again.
    internal static RatingCache Read(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<RatingCache>(json, Options) ?? new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    internal string Write() => JsonSerializer.Serialize(this, Options);

    internal bool Has(string fileName, string fingerprint) =>
        Recordings.TryGetValue(fileName, out var entry) && entry.Fingerprint == fingerprint;

    internal void Put(string fileName, string fingerprint, uint durationMs, IEnumerable<(int Slot, MemberValues Values)> members) =>
        Recordings[fileName] = new Entry { Fingerprint = fingerprint, DurationMs = durationMs, Members = members.ToDictionary(m => m.Slot, m => m.Values) };

    internal MemberValues? MemberOf(string fileName, int slot) =>
        Recordings.TryGetValue(fileName, out var entry) && entry.Members.TryGetValue(slot, out var values) ? values : null;
}
