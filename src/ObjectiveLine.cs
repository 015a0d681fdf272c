namespace ForgeReplay;
/// <summary>Objective progress, per layer: the layer and its status.</summary>
internal readonly record struct ObjectiveLine(uint TimeMs, int Layer, ulong Status);
