/*
 * Turns packed 0xRRGGBB integers into Unity colours for the replay card.
 */
using UnityEngine;

namespace ForgeReplay;

/// <summary>The replay card's colours.</summary>
internal static class ReplayPlate
{
    /// <summary>
    /// Each byte becomes a 0–1 channel, for example 0x85 gives 133/255 ≈ 0.52; alpha stays 1.
    /// </summary>
    private static Color Hex(int rgb) => new((rgb >> 16 & 0xff) / 255f, (rgb >> 8 & 0xff) / 255f, (rgb & 0xff) / 255f);

    internal static readonly Color Back = Hex(0x0a141a);
    internal static readonly Color Line = Hex(0x859db7);
}
