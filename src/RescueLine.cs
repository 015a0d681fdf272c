namespace ForgeReplay;
/// <summary>One rescue: revived player, reviving player, and the health.</summary>
internal readonly record struct RescueLine(uint TimeMs, int Revived, int Reviver, float Health);
