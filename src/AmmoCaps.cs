/*
 * Works out how many bullets one ammo line of a gear can hold: the player block's cap for that
 * line divided by the archetype's cost per bullet, cached per gear and line pair. Empty gear, a
 * missing block, a cost of zero or less, or any exception gives 0, and that 0 is cached too.
 */
using System;
using System.Collections.Generic;
using ForgeCore;
using GameData;
using Player;

namespace ForgeReplay;

// What a slot can carry at most, read from the player and archetype blocks.
internal static class AmmoCaps
{
    private static readonly Dictionary<(string Gear, int Line), uint> Known = new();

    internal static uint Bullets(string gearJson, int line)
    {
        if (Known.TryGetValue((gearJson, line), out var bullets)) return bullets;
        return Known[(gearJson, line)] = Read(gearJson, line);
    }

    private static uint Read(string gearJson, int line)
    {
        if (gearJson.Length == 0) return 0;
        try
        {
            var player = PlayerDataBlock.GetBlock(1u);
            var gear = new Gear.GearIDRange(gearJson);
            if (player == null) return 0;
            var cost = ArchetypeDataBlock.GetBlock(ForgeCore.Gear.ArchetypeId(gear))?.CostOfBullet ?? 0f;
            if (cost <= 0f) return 0;
            var cap = line switch { 0 => player.AmmoStandardMaxCap, 1 => player.AmmoSpecialMaxCap, _ => player.AmmoClassMaxCap };
            // The cast truncates: a cap of 460 at cost 3 gives 153.33, so 153.
            return (uint)Math.Max(0f, cap / cost);
        }
        catch (Exception)
        {
            return 0;
        }
    }
}
