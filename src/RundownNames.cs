namespace ForgeReplay;

using GameData;
using Localization;
using System.Globalization;
using System.Text.RegularExpressions;
using ForgeCore;

/// <summary>
/// What a rundown is called. Two uses: labelling a recording in a picker on the menu,
/// and telling a player on the menu why the one they clicked will not start.
/// </summary>
internal static class RundownNames
{
    /// <summary>
    /// Fallback names by rundown id, used when no loaded title is available.
    /// </summary>
    static readonly Dictionary<uint, string> Official = new()
    {
        [32] = "R1 DEVIATION", [33] = "R2 INFECTION", [34] = "R3 THE VESSEL", [37] = "R4 CONTACT",
        [38] = "R5 REBIRTH", [41] = "R6 DESTINATION", [31] = "R7 RISE", [35] = "R8 DUALITY",
    };

    static readonly Dictionary<uint, string> Recorded = [];
    /// <summary>
    /// Ids whose title failed to read; each failure is logged only the first time, but null is
    /// returned every time.
    /// </summary>
    static readonly HashSet<uint> Failed = [];

    /// <summary>
    /// Any decimal part of the number is dropped: "RUNDOWN #7.1 TITLE: Foo" gives "R7 Foo".
    /// </summary>
    static readonly Regex GameTitle = new(@"RUNDOWN\s*#(\d+)(?:\.\d+)?\s*TITLE:\s*(.+)$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    static readonly Regex Spaces = new(@"\s+");

    /// <summary>
    /// The rundown's name from its loaded title, with markup stripped and whitespace collapsed;
    /// null when the title is missing, empty or cannot be read.
    /// </summary>
    internal static string? Loaded(uint id)
    {
        try
        {
            var text = GameDataBlockBase<RundownDataBlock>.GetBlock(id)?.StorytellingData?._Title_k__BackingField;
            if (text is null) return null;
            var title = Spaces.Replace(Analysis.Untagged(ForgeUI.GameText.Read(text)), " ").Trim();
            if (title.Length == 0) return null;
            // A title shaped "RUNDOWN #n TITLE: name" becomes "Rn name".
            var shape = GameTitle.Match(title);
            return shape.Success ? $"R{shape.Groups[1].Value} {shape.Groups[2].Value.Trim()}" : title;
        }
        catch (Exception e)
        {
            if (Failed.Add(id))
                Plugin.Logger.Error($"Could not read the title of rundown {id}: {e}");
            return null;
        }
    }

    /// <summary>
    /// Remembers the rundown names carried in recording headers, so the picker can label
    /// other recordings of that rundown. Remembered per session only.
    /// </summary>
    internal static void Learn(IEnumerable<ReplayEntry> entries)
    {
        foreach (var entry in entries)
        {
            // Empty names are not learned, and a later entry overwrites an earlier name for the
            // same id.
            if (entry.Header is { RundownName: { Length: > 0 } named } header)
                Recorded[header.RundownId] = named;
        }
    }

    /// <summary>
    /// The level a recording came from: its header's, else the level key saved by old recordings.
    /// </summary>
    static LevelId? Level(ReplayEntry e)
    {
        if (e.Header is { } header)
            return new LevelId(header.RundownId, header.Tier, header.Index);
        // Recordings without a header keep only the level key string.
        LevelId legacy = default;
        return LevelId.TryParse(e.Level, ref legacy) ? legacy : null;
    }

    /// <summary>
    /// The rundown's name, or null when the entry cannot say which rundown it came from. Order of
    /// preference is the recording's own header, then the rundown's loaded title, then the
    /// officials table, then a name learned from another recording's header, then null.
    /// </summary>
    internal static string? Name(ReplayEntry e)
    {
        // The recording's own header name beats every other source.
        if (e.Header is { RundownName: { Length: > 0 } named })
            return e.Header.RundownName;
        if (Level(e) is not { } level) return null;
        return Loaded(level.RundownId) ?? (Official.TryGetValue(level.RundownId, out var name)
            ? name : Recorded.TryGetValue(level.RundownId, out var remembered) ? remembered : null);
    }

    /// <summary>"B2" style, for when the level itself is not loaded and the picker wants a code.
    /// Null when the recording cannot say which level it was.</summary>
    internal static string? Code(ReplayEntry e) =>
        Level(e) is { IsValid: true } level
            ? (char)('A' + level.Tier - 1) + (level.Index + 1).ToString(CultureInfo.InvariantCulture) : null;

    /// <summary>Null when the recording's level will start, else the sentence that tells the
    /// player what is wrong.</summary>
    internal static string? Refusal(ReplayEntry entry)
    {
        // A recording that cannot name its level gets the generic sentence.
        if (Level(entry) is not { } level)
            return ReplayList.Say("missing.unknown");
        var name = Name(entry);
        // NotReady names the level; every other refusal names the rundown; without a name both
        // fall back to the generic sentence.
        return ForgeCore.SoloDrop.Check(level) switch
        {
            SoloDropRefusal.None => null,
            SoloDropRefusal.NotReady =>
                name is null ? ReplayList.Say("missing.unknown") : ReplayList.Say("missing.level", name, Code(entry) ?? ""),
            _ => name is null ? ReplayList.Say("missing.unknown") : ReplayList.Say("missing.rundown", name),
        };
    }
}
