namespace ForgeReplay;
/// <summary>A note: mod id, kind name, text payload, and the mark flag.</summary>
internal readonly record struct NoteLine(uint TimeMs, string ModId, string Kind, string Payload, bool Mark);
