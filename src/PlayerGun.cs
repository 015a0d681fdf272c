using GTFO.API;
using Player;
using System.Runtime.CompilerServices;

namespace ForgeReplay;

// Gun = clip contents + clip size + aiming + stamina.
readonly record struct PlayerGun(int Clip, int ClipSize, bool Aiming, int StaminaPercent);
