/*
 * Holds one door-opening record: time in milliseconds, key and slot.
 */
namespace ForgeReplay
{
    internal readonly record struct DoorOpen(uint TimeMs, ulong Key, int Slot);
}
