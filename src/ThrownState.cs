namespace ForgeReplay;

// A thrown item: its key, phase, extra data, position, item id and owner slot.
readonly record struct ThrownState(ulong Key, int Phase, ulong Extra, float X, float Y, float Z, uint ItemId, int OwnerSlot);
