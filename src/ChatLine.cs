namespace ForgeReplay;
/// <summary>A chat line: sending player slot and the message text.</summary>
internal readonly record struct ChatLine(uint TimeMs, int Slot, string Text);
