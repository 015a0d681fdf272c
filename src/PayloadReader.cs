namespace ForgeReplay;

using System;
using System.Text;
using ForgeCore;
using static ForgeCore.Compact;

/// <summary>
/// Reads a payload back in the order and with the varints it was written with.
/// </summary>
internal sealed class PayloadReader
{
    private byte[] _bytes;
    private int _at;
    private int _length;

    internal PayloadReader(byte[] bytes)
    {
        _bytes = bytes;
        _length = bytes.Length;
    }

    // One reader per thread, pointed at the given bytes on each call so a read allocates nothing.
    [System.ThreadStatic]
    private static PayloadReader? _over;
    /// <summary>
    /// A thread always gets the same reader back, and the next call on that thread repoints it. Do
    /// not keep one across calls.
    /// </summary>
    internal static PayloadReader Over(byte[] bytes) => (_over ??= new PayloadReader(bytes)).On(bytes);

    internal PayloadReader On(byte[] bytes)
    {
        _bytes = bytes;
        _length = bytes.Length;
        _at = 0;
        return this;
    }

    // An empty reader with one payload's worth of buffer for Load to copy into.
    internal PayloadReader() : this(new byte[PayloadWriter.Capacity]) => _length = 0;

    /// <summary>Points the reader at a copy of one event's bytes.</summary>
    internal PayloadReader Load(ReadOnlySpan<byte> payload)
    {
        // The buffer holds 8192 bytes, matching PayloadWriter.Capacity, and a longer payload makes
        // CopyTo throw.
        payload.CopyTo(_bytes);
        _length = payload.Length;
        _at = 0;
        return this;
    }

    /// <summary>
    /// Only _length counts, so bytes left in the buffer from an earlier, longer payload are never
    /// read as data.
    /// </summary>
    internal bool AtEnd => _at >= _length;

    // Every read is checked against the payload's length, and a count against what is left after it is read.
    internal ulong U()
    {
        var value = ReadVar(_bytes, ref _at);
        // The end is checked after the read because the buffer can be longer than the payload.
        Within();
        return value;
    }
    internal long S()
    {
        var value = ReadVarSigned(_bytes, ref _at);
        Within();
        return value;
    }
    internal int Count()
    {
        var count = U();
        if (count > (ulong)(_length - _at)) throw new FormatException("A count is larger than the rest of the payload.");
        return (int)count;
    }
    private void Within() { if (_at > _length) throw new FormatException("A value runs past the end of the payload."); }
    internal (float X, float Y, float Z) Pos() => (S() / 100f, S() / 100f, S() / 100f);
    internal string Text()
    {
        var length = U();
        // The comparison is done as ulong before the cast, so a huge length cannot wrap to a
        // negative int.
        if (length > (ulong)(_length - _at)) throw new FormatException("A text runs past the end of the payload.");
        var text = Encoding.UTF8.GetString(_bytes, _at, (int)length);
        _at += (int)length;
        return text;
    }
}
