// Replacement for the plug-in maker's ForgeCore library, written from the plug-in's calls.
// The chunked recording container. File layout (all integers little-endian):
//   header  : "FCLG" (4 bytes), format version (uint32)
//   chunk   : 0xC4, type (uint16), startMs (uint32), endMs (uint32), length (uint32),
//             CRC-32 of the 15 bytes before it and the payload (uint32), payload (length bytes)
//   end     : 0xE4, chunk count (uint32), CRC-32 of the 5 bytes before it (uint32) -- written by Finish
// Chunks are self-delimiting and appended in order, each with one Write and a Flush, so a file still being
// written reads back every complete chunk it has; an incomplete tail is left out (ReadableBytes ends before it).
using System.Buffers;
using System.Buffers.Binary;

namespace ForgeCore;

public readonly record struct ChunkInfo(ushort Type, uint StartMs, uint EndMs, int RawLength, long Offset);

public class ChunkLogFormatException : FormatException
{
    public uint FoundVersion { get; }
    public ChunkLogFormatException(string message, uint foundVersion) : base(message) { FoundVersion = foundVersion; }
}

public static class ChunkLog
{
    internal static readonly byte[] Magic = "FCLG"u8.ToArray();
    internal const byte ChunkTag = 0xC4, EndTag = 0xE4;
    internal const int HeaderBytes = 8, ChunkHeadBytes = 19, EndBytes = 9;

    public static ChunkWriter Create(Stream stream, uint version) => new(stream, version);

    public static ChunkReader Open(Stream stream, uint version) => new(stream, version);

    internal static uint Crc(uint crc, ReadOnlySpan<byte> data)
    {
        crc = ~crc;
        foreach (byte b in data) crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return ~crc;
    }

    static readonly uint[] Table = MakeTable();

    static uint[] MakeTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }
}

public sealed class ChunkWriter
{
    readonly Stream _stream;
    readonly object _gate = new();
    uint _count;
    bool _finished;

    public uint FormatVersion { get; }
    public int Count => (int)_count;
    public bool Finished => _finished;

    internal ChunkWriter(Stream stream, uint version)
    {
        _stream = stream;
        FormatVersion = version;
        Span<byte> head = stackalloc byte[ChunkLog.HeaderBytes];
        ChunkLog.Magic.CopyTo(head);
        BinaryPrimitives.WriteUInt32LittleEndian(head[4..], version);
        _stream.Write(head);
        _stream.Flush();
    }

    public void Append(ushort type, uint startMs, uint endMs, ReadOnlySpan<byte> payload)
    {
        lock (_gate)
        {
            if (_finished) throw new InvalidOperationException("The chunk log is already finished.");
            int total = ChunkLog.ChunkHeadBytes + payload.Length;
            byte[] record = ArrayPool<byte>.Shared.Rent(total);
            try
            {
                var span = record.AsSpan(0, total);
                span[0] = ChunkLog.ChunkTag;
                BinaryPrimitives.WriteUInt16LittleEndian(span[1..], type);
                BinaryPrimitives.WriteUInt32LittleEndian(span[3..], startMs);
                BinaryPrimitives.WriteUInt32LittleEndian(span[7..], endMs);
                BinaryPrimitives.WriteUInt32LittleEndian(span[11..], (uint)payload.Length);
                payload.CopyTo(span[ChunkLog.ChunkHeadBytes..]);
                uint crc = ChunkLog.Crc(ChunkLog.Crc(0, span[..15]), payload);
                BinaryPrimitives.WriteUInt32LittleEndian(span[15..], crc);
                _stream.Write(span);
                _stream.Flush();
                _count++;
            }
            finally { ArrayPool<byte>.Shared.Return(record); }
        }
    }

    public void Append(ushort type, uint startMs, uint endMs, byte[] payload) => Append(type, startMs, endMs, payload.AsSpan());

    // Seals the log: an end record says every chunk is in. The stream stays open (its owner closes it).
    public void Finish()
    {
        lock (_gate)
        {
            if (_finished) return;
            Span<byte> end = stackalloc byte[ChunkLog.EndBytes];
            end[0] = ChunkLog.EndTag;
            BinaryPrimitives.WriteUInt32LittleEndian(end[1..], _count);
            BinaryPrimitives.WriteUInt32LittleEndian(end[5..], ChunkLog.Crc(0, end[..5]));
            _stream.Write(end);
            _stream.Flush();
            _finished = true;
        }
    }
}

public sealed class ChunkReader
{
    readonly Stream _stream;
    readonly List<ChunkInfo> _chunks = new();

    public IReadOnlyList<ChunkInfo> Chunks => _chunks;
    public uint FormatVersion { get; }
    // True when the end record was found: the writer finished.
    public bool IsComplete { get; private set; }
    // True when a chunk fails its checksum or a record is not a chunk; reading stops before it.
    public bool HasInvalidChunk { get; private set; }
    // Bytes from the start of the file up to the end of the last readable record.
    public long ReadableBytes { get; private set; }

    internal ChunkReader(Stream stream, uint version)
    {
        _stream = stream;
        long length = stream.Length;
        stream.Position = 0;
        Span<byte> head = stackalloc byte[ChunkLog.HeaderBytes];
        if (length < ChunkLog.HeaderBytes || !TryRead(head))
            throw new ChunkLogFormatException("The file has no chunk log header (yet).", 0);
        if (!head[..4].SequenceEqual(ChunkLog.Magic))
            throw new ChunkLogFormatException("The file is not a chunk log.", 0);
        FormatVersion = BinaryPrimitives.ReadUInt32LittleEndian(head[4..]);
        if (FormatVersion != version)
            throw new ChunkLogFormatException($"The chunk log is format {FormatVersion}, not {version}.", FormatVersion);
        ReadableBytes = ChunkLog.HeaderBytes;
        Scan(length);
    }

    void Scan(long length)
    {
        long at = ChunkLog.HeaderBytes;
        byte[] head = new byte[ChunkLog.ChunkHeadBytes];
        byte[] buffer = new byte[64 * 1024];
        while (at < length)
        {
            _stream.Position = at;
            int tag = _stream.ReadByte();
            if (tag == ChunkLog.EndTag)
            {
                if (at + ChunkLog.EndBytes > length) return;
                head[0] = (byte)tag;
                if (!TryRead(head.AsSpan(1, ChunkLog.EndBytes - 1))) return;
                uint count = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(1));
                if (ChunkLog.Crc(0, head.AsSpan(0, 5)) != BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(5)) || count != _chunks.Count)
                {
                    HasInvalidChunk = true;
                    return;
                }
                IsComplete = true;
                ReadableBytes = at + ChunkLog.EndBytes;
                return;
            }
            if (tag != ChunkLog.ChunkTag)
            {
                // A writer that has not got its bytes out yet may leave zeros; anything else is damage.
                if (tag != 0) HasInvalidChunk = true;
                return;
            }
            if (at + ChunkLog.ChunkHeadBytes > length) return;
            head[0] = (byte)tag;
            if (!TryRead(head.AsSpan(1, ChunkLog.ChunkHeadBytes - 1))) return;
            ushort type = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(1));
            uint start = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(3));
            uint end = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(7));
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(11));
            uint stored = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(15));
            long payloadAt = at + ChunkLog.ChunkHeadBytes;
            if (size > int.MaxValue || payloadAt + size > length) return; // still being written
            uint crc = ChunkLog.Crc(0, head.AsSpan(0, 15));
            long left = size;
            while (left > 0)
            {
                int n = _stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (n <= 0) return;
                crc = ChunkLog.Crc(crc, buffer.AsSpan(0, n));
                left -= n;
            }
            if (crc != stored)
            {
                HasInvalidChunk = true;
                return;
            }
            _chunks.Add(new ChunkInfo(type, start, end, (int)size, payloadAt));
            at = payloadAt + size;
            ReadableBytes = at;
        }
    }

    bool TryRead(Span<byte> into)
    {
        int done = 0;
        while (done < into.Length)
        {
            int n = _stream.Read(into[done..]);
            if (n <= 0) return false;
            done += n;
        }
        return true;
    }

    // The exact payload that was appended for this chunk.
    public byte[] Read(ChunkInfo chunk)
    {
        var payload = new byte[chunk.RawLength];
        lock (_chunks)
        {
            _stream.Position = chunk.Offset;
            if (!TryRead(payload)) throw new EndOfStreamException("The chunk's payload is no longer in the file.");
        }
        return payload;
    }
}
