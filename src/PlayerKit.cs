namespace ForgeReplay;

/// One player's loadout as recorded. `Known` is false for a default value, that is, until one has been read.
internal readonly record struct PlayerKit(
	bool Known,
	uint PackItem, int PackCount,
	uint ConsumableItem, int ConsumableCount,
	uint CarryItem,
	bool Flashlight,
	uint[] Pockets)
{
	/// The pocket count is capped at 64, so a runaway count costs nothing.
	internal static PlayerKit Read(PayloadReader read)
	{
		uint packItem = (uint)read.U();
		int packCount = (int)read.U();
		uint consumableItem = (uint)read.U();
		int consumableCount = (int)read.U();
		uint carryItem = (uint)read.U();
		// Only exactly 1 turns the flashlight on.
		bool flashlight = read.U() == 1;
		// A larger count reads only the first 64 pockets and leaves the rest in the reader.
		int held = Math.Min((int)read.U(), 64);
		var pockets = new uint[held];
		for (var i = 0; i < held; i++) pockets[i] = (uint)read.U();
		return new(true, packItem, packCount, consumableItem, consumableCount, carryItem, flashlight, pockets);
	}
}
