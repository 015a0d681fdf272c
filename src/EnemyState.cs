using System.Runtime.CompilerServices;
using GTFO.API;
using Player;

namespace ForgeReplay;

// Enemy intent: its target, whether it is tagged or detecting, and the glue percentage.
readonly record struct EnemyMind(int Target, bool Tagged, bool Detecting, int GluePercent);

// Enemy look: size, seed and mode.
readonly record struct EnemyLook(float Size, int Seed, int Mode);
