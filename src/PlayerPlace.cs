/*
 * Holds a player's location as dimension, zone and layer numbers.
 */
using Player;
using UnityEngine;

namespace ForgeReplay;

/// <summary>
/// Record struct equality compares all three fields.
/// </summary>
readonly record struct PlayerPlace(int Dimension, int Zone, int Layer);
