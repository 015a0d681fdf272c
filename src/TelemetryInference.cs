/*
 * Declares six immutable record structs, each starting with a uint TimeMs field, plus an enum of
 * hurt sources; as record structs they compare by value, field by field.
 */
using System.Buffers;
using Player;

namespace ForgeReplay;

internal readonly record struct InferredHurt(uint TimeMs, int Slot, float Fraction, HurtSource Source, int Entity);
internal readonly record struct InferredWake(uint TimeMs, int Entity, int NoiseSlot, bool Ambiguous);
internal readonly record struct InferredMine(uint TimeMs, ulong Key, int Owner);
internal readonly record struct InferredPack(uint TimeMs, int User, int Receiver, float HealthFraction, int AmmoGained, int InfectionRemoved);
/// <summary>
/// TargetRecorded defaults to false, so any construction that omits it gets false.
/// </summary>
internal readonly record struct InferredDodge(uint TimeMs, int Slot, int Entity, bool TargetRecorded = false);
internal readonly record struct InferredRevive(uint TimeMs, int Slot, int Reviver);
/// <summary>
/// Unknown is the first member and so has value zero, which means a default InferredHurt carries
/// Unknown as its Source.
/// </summary>
internal enum HurtSource { Unknown, Tongue, Projectile, Explosion, EnemyAttack }
