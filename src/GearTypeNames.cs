using System.Collections.Generic;
using Gear;
using GameData;
using ForgeUI;

namespace ForgeReplay;

/// <summary>
/// Resolves a loadout line's gear to a public name from its data blocks.
/// Melee and tool lines use the category's name. Other lines use
/// the archetype's name, falling back to the category's. Results are
/// cached by the line's text.
/// </summary>
internal static class GearTypeNames
{
    private static readonly Dictionary<string, string> Known = new();

    internal static string Name(string loadout, int line)
    {
        string name = ReplayFeed.GearName(loadout, line);
        // An empty feed name means no gear on this line, so no lookup is done.
        if (name.Length == 0) return "";
        string json = loadout.Split('\n')[line];
        // The cache is keyed by the line's text, so the same gear in another loadout reuses the
        // result.
        if (Known.TryGetValue(json, out string? cached)) return cached;
        string resolved = "";
        try { resolved = Read(json, line); }
        catch (System.Exception e) { Plugin.Logger.ErrorOnce($"A gear's type name could not be read: {e.Message}"); }
        // An empty or failed lookup falls back to the feed name. The fallback is cached too, so it
        // is not retried.
        return Known[json] = resolved.Length > 0 ? resolved : name;
    }

    private static string Read(string json, int line)
    {
        GearIDRange range = new(json);
        GearCategoryDataBlock? block = GearCategoryDataBlock.GetBlock(range.GetCompID(eGearComponent.Category));
        if (block == null) return "";
        if (line == 2)
            return GameText.Read(block.PublicName) is { Length: > 0 } s ? s : GameDataBlockBase<MeleeArchetypeDataBlock>.GetBlock(block.MeleeArchetype)?.PublicName ?? "";
        if (line == 3)
            return GameText.Read(block.PublicName);

        ArchetypeDataBlock? archetype = GameDataBlockBase<ArchetypeDataBlock>.GetBlock(ForgeCore.Gear.ArchetypeId(range));
        string? archetypeName = archetype != null ? GameText.Read(archetype.PublicName) : "";
        return archetypeName.Length > 0 ? archetypeName : GameText.Read(block.PublicName);
    }
}
