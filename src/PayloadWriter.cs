namespace ForgeReplay;

using System;
using System.Text;
using static ForgeCore.Compact;

/// <summary>
/// A reusable buffer an event's payload is built into; <see cref="Reset"/> starts a new payload.
/// </summary>
internal sealed class PayloadWriter
{
    /// <summary>
    /// The largest payload there is: writes check the room left instead of growing the buffer.
    /// </summary>
    internal const int Capacity = 8192;

    private readonly byte[] _buffer = new byte[Capacity];
    private int _length;
    /// <summary>
    /// The span views the shared buffer, so it holds only until the next Reset and write replace
    /// its bytes.
    /// </summary>
    internal ReadOnlySpan<byte> Span => _buffer.AsSpan(0, _length);

    internal PayloadWriter Reset() { _length = 0; return this; }
    internal PayloadWriter U(ulong value)
    {
        // A number takes no more than ten bytes, so one that may not fit is left out.
        if (Capacity - _length >= 10) WriteVar(_buffer, ref _length, value);
        return this;
    }
    internal PayloadWriter S(long value)
    {
        // The same ten-byte rule applies as for unsigned numbers: a value that may not fit is
        // dropped and the chain still returns this writer.
        if (Capacity - _length >= 10) WriteVarSigned(_buffer, ref _length, value);
        return this;
    }
    /// <summary>
    /// Coordinates are stored in hundredths, so 1.5 becomes 150 and -0.004 rounds to 0.
    /// </summary>
    internal PayloadWriter Pos(float x, float y, float z) => S((long)MathF.Round(x * 100f)).S((long)MathF.Round(y * 100f)).S((long)MathF.Round(z * 100f));
    // A text's bytes, cut to what is left of the payload, by the cap and the room behind it
    // alike so the count read back is always right.
    internal PayloadWriter Text(string text, int maxBytes = 200)
    {
        text ??= "";
        // Ten bytes stay back for the length prefix, so the count and the text always fit
        // together. With 8000 bytes used, the limit is min(200, 8192 - 8000 - 10) = 182.
        if (Capacity - _length < 10) return this;
        var limit = Math.Min(maxBytes, Capacity - _length - 10);
        var byteCount = Encoding.UTF8.GetByteCount(text);
        if (byteCount > limit)
        {
            // Cut at whole characters, never in the middle of one.
            var at = 0;
            var bytes = 0;
            while (at < text.Length)
            {
                var width = char.IsHighSurrogate(text[at]) && at + 1 < text.Length ? 2 : 1;
                var widthBytes = Encoding.UTF8.GetByteCount(text.AsSpan(at, width));
                if (bytes + widthBytes > limit) break;
                bytes += widthBytes;
                at += width;
            }
            text = text[..at];
            byteCount = bytes;
        }
        // Room for the count was checked above, so U never drops it here and the count always
        // precedes the text.
        U((ulong)byteCount);
        // The cut text re-encodes to exactly byteCount bytes, so the prefix matches what follows.
        _length += Encoding.UTF8.GetBytes(text, 0, text.Length, _buffer, _length);
        return this;
    }
}
