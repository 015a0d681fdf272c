// Replacement for the plug-in maker's ForgeCore library, written from the plug-in's calls.
// Which level is built (set by the game side: the host example calls Level.SetCurrent when it builds one),
// its generation fingerprint (hashes of the built floor's object tree, one section a step), and course-node
// look-ups through the game's own dimension and course-node queries.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using AIGraph;
using LevelGeneration;
using UnityEngine;

namespace ForgeCore;

// A level of a rundown: tier 1 = A, index 0 = the first level of the tier. Coordinate is e.g. "R7C1".
public readonly struct LevelId : IEquatable<LevelId>
{
    public uint RundownId { get; }
    public int Tier { get; }
    public int Index { get; }

    public LevelId(uint rundownId, int tier, int index)
    {
        RundownId = rundownId;
        Tier = tier;
        Index = index;
    }

    public bool IsValid => Tier is >= 1 and <= 26 && Index >= 0;

    public string Coordinate => IsValid
        ? "R" + RundownId.ToString(CultureInfo.InvariantCulture) + (char)('A' + Tier - 1) + (Index + 1).ToString(CultureInfo.InvariantCulture)
        : "R" + RundownId.ToString(CultureInfo.InvariantCulture) + "-" + Tier.ToString(CultureInfo.InvariantCulture) + "-" + Index.ToString(CultureInfo.InvariantCulture);

    // Reads a Coordinate ("R7C1", also "R7-C1" and "R7-3-0"), or the name of a recording file that ends in one
    // ("20240101-120000_R7C1.frpl"); leaves level alone when it can't.
    public static bool TryParse(string? text, ref LevelId level)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        string s = text.Trim();
        if (s.EndsWith(".frpl", StringComparison.OrdinalIgnoreCase)) s = s[..^5];
        if (TryParseCoordinate(s, ref level)) return true;
        int cut = s.LastIndexOf('_');
        return cut >= 0 && TryParseCoordinate(s[(cut + 1)..], ref level);
    }

    static bool TryParseCoordinate(string text, ref LevelId level)
    {
        string s = text.ToUpperInvariant();
        if (s.Length < 3 || s[0] != 'R') return false;
        int at = 1;
        while (at < s.Length && char.IsAsciiDigit(s[at])) at++;
        if (at == 1 || !uint.TryParse(s.AsSpan(1, at - 1), NumberStyles.None, CultureInfo.InvariantCulture, out uint rundown)) return false;
        string rest = s[at..].TrimStart('-');
        if (rest.Length >= 2 && char.IsAsciiLetterUpper(rest[0])
            && int.TryParse(rest.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out int number) && number >= 1)
        {
            level = new LevelId(rundown, rest[0] - 'A' + 1, number - 1);
            return true;
        }
        var parts = rest.Split('-');
        if (parts.Length == 2 && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int tier)
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int index))
        {
            level = new LevelId(rundown, tier, index);
            return true;
        }
        return false;
    }

    public bool Equals(LevelId other) => RundownId == other.RundownId && Tier == other.Tier && Index == other.Index;
    public override bool Equals(object? obj) => obj is LevelId other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(RundownId, Tier, Index);
    public static bool operator ==(LevelId a, LevelId b) => a.Equals(b);
    public static bool operator !=(LevelId a, LevelId b) => !a.Equals(b);
    public override string ToString() => Coordinate;
}

public readonly record struct LevelSeeds(int BuildSeed, int HostIdSeed, int SessionSeed);

public sealed class GenerationFingerprint
{
    public string Whole { get; }
    public IReadOnlyList<(string Name, string Hash)> Sections { get; }

    public GenerationFingerprint(string whole, IReadOnlyList<(string Name, string Hash)> sections)
    {
        Whole = whole;
        Sections = sections;
    }
}

public static class Level
{
    static LevelId? _current;
    static LevelSeeds _seeds;

    // The game side says which level it has built (and with which seeds); Clear when it is torn down.
    public static void SetCurrent(LevelId level, LevelSeeds seeds)
    {
        _current = level;
        _seeds = seeds;
    }

    public static void ClearCurrent() => _current = null;

    public static bool TryCurrentLevel(out LevelId level, out LevelSeeds seeds)
    {
        level = _current ?? default;
        seeds = _seeds;
        return _current.HasValue;
    }

    // Fingerprints the built floor, one section per step (each top-level object under the floor, then
    // the whole); found gets the result before the last step. With no floor built, found is never called.
    public static IEnumerable<string> FingerprintSteps(Action<GenerationFingerprint> found)
    {
        LG_LevelBuilder builder = LG_LevelBuilder.Current;
        var floor = builder == null ? null : builder.m_currentFloor;
        if (floor == null) yield break;
        Transform root = floor.transform;
        var sections = new List<(string Name, string Hash)>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        var text = new StringBuilder();
        for (int i = 0; i < root.childCount; i++)
        {
            Transform child = root.GetChild(i);
            string name = child.name ?? "";
            string unique = name;
            for (int n = 2; !names.Add(unique); n++) unique = name + "#" + n.ToString(CultureInfo.InvariantCulture);
            text.Clear();
            Describe(child, "", root, text);
            sections.Add((unique, Hash(text.ToString())));
            yield return unique;
        }
        text.Clear();
        foreach (var (name, hash) in sections) text.Append(name).Append('=').Append(hash).Append('\n');
        found(new GenerationFingerprint(Hash(text.ToString()), sections));
        yield return "whole";
    }

    // Each object's path, position (cm) and rotation (thousandths), depth first.
    static void Describe(Transform t, string path, Transform root, StringBuilder into)
    {
        string here = path + "/" + t.name;
        Vector3 p = t.position;
        Quaternion q = t.rotation;
        into.Append(here).Append(' ')
            .Append(Cm(p.x)).Append(',').Append(Cm(p.y)).Append(',').Append(Cm(p.z)).Append(' ')
            .Append(Milli(q.x)).Append(',').Append(Milli(q.y)).Append(',').Append(Milli(q.z)).Append(',').Append(Milli(q.w)).Append('\n');
        for (int i = 0; i < t.childCount; i++) Describe(t.GetChild(i), here, root, into);
    }

    static string Cm(float v) => ((long)MathF.Round(v * 100f)).ToString(CultureInfo.InvariantCulture);
    static string Milli(float v) => ((long)MathF.Round(v * 1000f)).ToString(CultureInfo.InvariantCulture);

    static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)), 0, 16).ToLowerInvariant();

    // The course node at a point, else one found within reach along the world axes (nearest first).
    public static bool CourseNodeAt(Vector3 at, float reach, out AIG_CourseNode? node, out float distance)
    {
        distance = 0f;
        if (Dimension.TryGetCourseNodeFromPos(at, out node) && node != null) return true;
        Vector3[] axes = { new(0f, 1f, 0f), new(1f, 0f, 0f), new(0f, 0f, 1f) };
        foreach (float d in new[] { reach * 0.25f, reach * 0.5f, reach })
        {
            if (!(d > 0f)) continue;
            foreach (var axis in axes)
                foreach (float sign in new[] { -1f, 1f })
                {
                    var spot = new Vector3(at.x + axis.x * d * sign, at.y + axis.y * d * sign, at.z + axis.z * d * sign);
                    if (Dimension.TryGetCourseNodeFromPos(spot, out node) && node != null)
                    {
                        distance = d;
                        return true;
                    }
                }
        }
        node = null;
        return false;
    }

    public static bool HasDimension(int dimension) => Dimension.GetDimension((eDimensionIndex)dimension, out var found) && found != null;

    // A course node of that dimension within radius of the point; node is left alone when there is none.
    public static bool CourseNodeIn(int dimension, Vector3 at, float radius, ref AIG_CourseNode? node)
    {
        if (!AIG_CourseNode.TryGetCourseNode((eDimensionIndex)dimension, at, radius, out var found) || found == null) return false;
        node = found;
        return true;
    }
}
