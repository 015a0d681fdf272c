/*
 * Four immutable record structs with value equality each hold integer indices, event fields and an
 * unsigned age.
 */
namespace ForgeReplay;

internal readonly record struct HostHurt(int Slot, int Kind, int FromPlayer, ushort EnemyKey, uint DamageTenths, uint AgeMs);
internal readonly record struct HostSupply(int Giver, int Receiver, int Kind, uint AgeMs);
internal readonly record struct HostPack(int Slot, uint AgeMs);
internal readonly record struct HostRay(int Slot, bool Hit, uint AgeMs);
