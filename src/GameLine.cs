namespace ForgeReplay;

/// <summary>A line of game text, timestamped in milliseconds.</summary>
internal readonly record struct GameLine(uint TimeMs, string Text);
