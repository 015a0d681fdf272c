using System;
using System.Collections.Generic;
using GameData;
using LevelGeneration;

namespace ForgeReplay;

/// <summary>
/// The public names of items by their GameData item id, cached after the first lookup.
/// </summary>
internal static class ItemNames
{
    private static readonly Dictionary<uint, string> Known = new();

    /// <summary>What the item is called, and the empty string for one not known by name.</summary>
    internal static string Name(uint itemId)
    {
        // Id 0 returns the empty string without a lookup and is not cached.
        if (itemId == 0) return "";
        if (Known.TryGetValue(itemId, out string? name)) return name;
        try { name = GameDataBlockBase<ItemDataBlock>.GetBlock(itemId)?.publicName ?? ""; }
        catch (Exception exception)
        {
            Plugin.Logger.ErrorOnce("An item's name could not be read: " + exception.Message);
            name = "";
        }
        // Failed lookups and unnamed items are cached as empty too, so they are never looked up
        // again.
        return Known[itemId] = name;
    }
}
