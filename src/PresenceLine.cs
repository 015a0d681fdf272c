namespace ForgeReplay;

/// <summary>Someone appears or leaves at their first or last appearance in a log.</summary>
internal readonly record struct PresenceLine(uint TimeMs, int Slot, bool Joined, string Name, string Loadout);

/// <summary>The presence event's second value: any but Completed frees the slot.</summary>
internal enum PlayerOfflineReason { Completed = 1 }
