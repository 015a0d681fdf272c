namespace ForgeReplay;
/// <summary>Terminal text: the terminal, the text, whether it was typed, and an optional column.</summary>
internal readonly record struct TerminalText(uint TimeMs, ulong Terminal, string Text, bool Typed, string? Column = null);
