namespace ForgeReplay;

/// One noise a player made: when, from which slot, what kind, and where.
internal readonly record struct PlayerAction(uint TimeMs, int Slot, NoiseAction Action, float X, float Y, float Z);

/// How far a movement noise and a gunfire noise carry.
internal readonly record struct Hearing(float Movement, float Gunfire);

/// The kinds of noise a player makes.
internal enum NoiseAction { Run, Jump, Land, Shot, Melee, DoorOpen, DoorBreak }
