namespace ForgeReplay;

using System;
using ForgeCore;

/// <summary>What a decoded record is.</summary>
public enum RecordKind
{
    /// <summary>An entity's pose for that moment.</summary>
    Sample,

    /// <summary>Something reported by an event.</summary>
    Event,
}

/// <summary>
/// One decoded record, as handed to the visitor while <see cref="SampleDecoder"/> reads
/// a body. Fields a kind does not use are left at their defaults: pose fields for an
/// event (with <c>Qw</c> 1), <c>EventType</c> and <c>Payload</c> for a sample.
/// </summary>
internal readonly record struct Record
(
    RecordKind Kind,
    uint TimeMs,
    int Entity,
    float X, float Y, float Z,
    float Qx, float Qy, float Qz, float Qw,
    byte State,
    ushort EventType,
    byte[]? Payload
);

/// <summary>
/// The record kinds of a body, and the six-byte packed rotation: the index of the
/// dropped component in the low two bits, then three 15-bit fields.
/// </summary>
internal static class BlockRecord
{
    /// <summary>
    /// These bytes are written into bodies. FullTurn carries the six raw rotation bytes, SameTurn
    /// none, and Turn three field differences. Renumbering them makes bodies written earlier decode
    /// wrongly.
    /// </summary>
    internal const byte FullTurn = 1, Event = 2, SameTurn = 3, Turn = 4;

    /// <summary>
    /// Little-endian into the low 48 bits. Only 47 of them carry data (2 + 3 × 15).
    /// </summary>
    internal static ulong Packed(byte[] bytes)
        => (ulong)bytes[0] | (ulong)bytes[1] << 8 | (ulong)bytes[2] << 16
         | (ulong)bytes[3] << 24 | (ulong)bytes[4] << 32 | (ulong)bytes[5] << 40;

    /// <summary>
    /// Inverse of Packed. Bits above 48 are dropped.
    /// </summary>
    internal static void Unpack(ulong packed, byte[] bytes)
    {
        var rest = packed;
        for (var i = 0; i < 6; i++)
        {
            bytes[i] = (byte)rest;
            rest >>= 8;
        }
    }

    /// <summary>
    /// + binds tighter than &gt;&gt;, so this shifts by 2 + 15k: field 0 sits at bits 2 to 16,
    /// field 2 at bits 32 to 46.
    /// </summary>
    internal static long Field(ulong packed, int k)
        => (long)((packed >> 2 + 15 * k) & 32767UL);
}

/// <summary>
/// Writes one group's records into a buffer handed to it. No allocation on the
/// hot path.
///
/// Positions are held scaled to integers, so an entity at rest keeps its key
/// where a float comparison would flag it a mover every frame.
/// </summary>
internal sealed class SampleEncoder
{
    /// <summary>Metres per unit of the scaled position.</summary>
    internal const float Step = 0.01f;

    /// <summary>Entities tracked per encoder.</summary>
    private const int MaxEntities = 4096;

    /// <summary>Most bytes one sample can take.</summary>
    private const int SampleMaxBytes = 46;

    /// <summary>Room a sample leaves free in the buffer, so that events still fit.</summary>
    private const int EventReserve = 8192;

    /// <summary>Time of the last record written; the next one is stored as a difference from it.</summary>
    private uint _lastMs;

    /// <summary>What was written; whoever filled the buffer decides when it is used.</summary>
    internal int Length => _position;

    /// <summary>
    /// Clearing _known on a keyframe makes every entity's first sample absolute, so decoding can
    /// start at this body. Otherwise per-entity state carries over, and the decoder must see the
    /// bodies in the same order with the same startMs and keyframe flags.
    /// </summary>
    internal void Begin(byte[] buffer, uint startMs, bool keyframe)
    {
        _buffer = buffer;
        _position = 0;
        _lastMs = startMs;
        if (keyframe)
            Array.Clear(_known, 0, _known.Length);
    }

    /// <summary>
    /// Writes one entity's pose, as a difference from its last one where there is one.
    /// Returns false where the buffer has no room. A pose within one grid step of the
    /// last one written, with the same state and rotation, is skipped and counts as written.
    /// </summary>
    internal bool Sample(uint timeMs, int entity, float x, float y, float z,
                         float qx, float qy, float qz, float qw, byte state)
    {
        // The unsigned cast also catches negatives: -1 becomes 4294967295.
        if ((uint)entity >= MaxEntities)
            throw new ArgumentOutOfRangeException(nameof(entity));
        // The state is shifted left one bit, so 127 is the largest that fits: 127 << 1 = 254.
        if (state > 127)
            throw new ArgumentOutOfRangeException(nameof(state), "The state shares a byte with the absolute flag: 0 to 127.");
        // Rounded to the nearest centimetre, so 1.234 m becomes 123.
        var sx = (long)MathF.Round(x / Step);
        var sy = (long)MathF.Round(y / Step);
        var sz = (long)MathF.Round(z / Step);
        var q = 0;
        Compact.WriteQuaternion(_scratch, ref q, qx, qy, qz, qw);
        // The packed form lets rotations be compared and differenced as one integer.
        var packed = BlockRecord.Packed(_scratch);
        var prev = _rot[entity];
        var wasKnown = _known[entity];
        // A skipped sample leaves the stored pose alone, so slow creep is still written once it
        // drifts more than one step from the last written pose. The skip comes before the room
        // check, so it succeeds even on a full buffer.
        if (wasKnown
            && Math.Abs(sx - _x[entity]) <= 1 && Math.Abs(sy - _y[entity]) <= 1 && Math.Abs(sz - _z[entity]) <= 1
            && state == _state[entity] && packed == prev)
            return true;
        // Samples stop while EventReserve bytes remain. Events check only their own size and can
        // use that room.
        if (_buffer.Length - _position < SampleMaxBytes + EventReserve)
            return false;
        var absolute = !wasKnown;
        // The flag bit, not the kind, says whether the position is absolute; FullTurn also serves
        // a difference sample whose rotation moved too far. Turn needs the same dropped component,
        // because the decoder keeps the old low two bits.
        var kind = absolute
            ? BlockRecord.FullTurn
            : packed == prev
                ? BlockRecord.SameTurn
                : (prev & 3UL) == (packed & 3UL) && TurnBytes(prev, packed) < 6
                    ? BlockRecord.Turn
                    : BlockRecord.FullTurn;
        _buffer[_position++] = kind;
        // Time as a difference from the last record.
        Compact.WriteVar(_buffer, ref _position, timeMs - _lastMs);
        Compact.WriteVar(_buffer, ref _position, (ulong)entity);
        // Bit 0 is the absolute flag and bits 1 to 7 the state: state 5, absolute, gives 11.
        _buffer[_position++] = (byte)((absolute ? 1 : 0) | state << 1);
        // Where it stands.
        if (absolute)
        {
            Compact.WriteVarSigned(_buffer, ref _position, sx);
            Compact.WriteVarSigned(_buffer, ref _position, sy);
            Compact.WriteVarSigned(_buffer, ref _position, sz);
        }
        else
        {
            // These are differences from the last written scaled position, and SampleDecoder's
            // ReadDelta must mirror WriteDelta.
            Compact.WriteDelta(_buffer, ref _position, _x[entity], sx);
            Compact.WriteDelta(_buffer, ref _position, _y[entity], sy);
            Compact.WriteDelta(_buffer, ref _position, _z[entity], sz);
        }
        if (kind == BlockRecord.FullTurn)
        {
            for (var b = 0; b < 6; b++)
                _buffer[_position++] = _scratch[b];
        }
        else if (kind == BlockRecord.Turn)
        {
            // The three fields as signed differences from the last rotation.
            for (var k = 0; k < 3; k++)
                Compact.WriteVarSigned(_buffer, ref _position, BlockRecord.Field(packed, k) - BlockRecord.Field(prev, k));
        }
        // Stored only once written, so later differences build on what the decoder has seen.
        _x[entity] = sx;
        _y[entity] = sy;
        _z[entity] = sz;
        _state[entity] = state;
        _known[entity] = true;
        _rot[entity] = packed;
        // Events move _lastMs too, so both kinds share one running clock.
        _lastMs = timeMs;
        return true;
    }

    /// <summary>Bytes the signed ZigZag of each field's difference takes together; a turn is only worth it where this is under six.</summary>
    private static int TurnBytes(ulong from, ulong to)
    {
        // This counts 7 bits per varint byte. A field difference lies within ±32767, whose ZigZag
        // stays under 2^16, so three bytes is the most. Differences +3, -1 and +200 ZigZag to 6, 1
        // and 400, taking 1 + 1 + 2 = 4 bytes, so Turn is used.
        var total = 0;
        for (var k = 0; k < 3; k++)
        {
            var delta = Compact.ZigZag(BlockRecord.Field(to, k) - BlockRecord.Field(from, k));
            total += delta < 0x80 ? 1 : delta < 0x4000 ? 2 : 3;
        }

        return total;
    }

    /// <summary>Writes one event; returns false where the buffer has no room.</summary>
    internal bool Event(uint timeMs, ushort type, ReadOnlySpan<byte> payload)
    {
        if (_buffer.Length - _position < 14 + payload.Length)
            return false;
        _buffer[_position++] = BlockRecord.Event;
        Compact.WriteVar(_buffer, ref _position, timeMs - _lastMs);
        // The type is a fixed two bytes, not a varint.
        Compact.WriteUInt16(_buffer, ref _position, type);
        Compact.WriteVar(_buffer, ref _position, (ulong)payload.Length);
        payload.CopyTo(_buffer.AsSpan(_position));
        _position += payload.Length;
        _lastMs = timeMs;
        return true;
    }

    /// <summary>Drops an entity's previous sample so the next one is absolute.</summary>
    internal void Forget(int entity)
    {
        // Out-of-range ids are ignored here, whereas Sample throws for them.
        if ((uint)entity < MaxEntities)
            _known[entity] = false;
    }

    // Per-entity state as last written, positions scaled.
    private readonly long[] _x = new long[MaxEntities];
    private readonly long[] _y = new long[MaxEntities];
    private readonly long[] _z = new long[MaxEntities];
    private readonly ulong[] _rot = new ulong[MaxEntities];
    private readonly byte[] _state = new byte[MaxEntities];
    private readonly bool[] _known = new bool[MaxEntities];
    private readonly byte[] _scratch = new byte[6];
    private byte[] _buffer = Array.Empty<byte>();
    private int _position;
}

/// <summary>
/// Parses a body back.
/// </summary>
internal sealed class SampleDecoder
{
    /// <summary>Matches <see cref="SampleEncoder"/>'s limit.</summary>
    private const int MaxEntities = 4096;

    // Positions as last read, scaled by SampleEncoder.Step.
    private readonly long[] _x = new long[MaxEntities];
    private readonly long[] _y = new long[MaxEntities];
    private readonly long[] _z = new long[MaxEntities];
    private readonly ulong[] _rot = new ulong[MaxEntities];
    private readonly bool[] _known = new bool[MaxEntities];
    private readonly byte[] _scratch = new byte[6];

    /// <summary>
    /// Decodes a body of sample and event records, handing each to the visitor in
    /// body order.
    /// </summary>
    /// <remarks>
    /// Throws <see cref="FormatException"/> on a malformed body: an unknown record kind,
    /// an entity out of range, a difference with nothing to continue from, or a record
    /// that runs past the end.
    /// </remarks>
    internal void Decode(byte[] body, int length, uint startMs, bool keyframe,
                       Action<Record> visit)
    {
        // This must match the keyframe flag Begin got for this body, or difference samples
        // continue from the wrong state.
        if (keyframe)
            Array.Clear(_known, 0, _known.Length);
        // A trimmed copy keeps reads from reaching buffer bytes past length.
        if (body.Length != length)
            body = body.AsSpan(0, length).ToArray();
        var p = 0;
        // Every record's delta, events included, adds to this one clock, as on the writing side.
        var ms = startMs;
        while (p < length)
        {
            var kind = body[p++];
            // A delta beyond uint range throws OverflowException rather than FormatException.
            ms += checked((uint)Compact.ReadVar(body, ref p));
            if (kind is BlockRecord.FullTurn or BlockRecord.SameTurn or BlockRecord.Turn)
            {
                var id = Compact.ReadVar(body, ref p);
                // Checked before indexing the arrays. The id is unsigned, so no negative value can
                // get through.
                if (id >= MaxEntities)
                    throw new FormatException($"Entity {id} is out of range.");
                var entity = (int)id;
                if (p >= length)
                    throw new FormatException("A sample is cut off.");
                var flag = body[p++];
                if ((flag & 1) != 0)
                {
                    // An absolute sample must bring its rotation, since the entity may have none
                    // yet to continue from.
                    if (kind != BlockRecord.FullTurn)
                        throw new FormatException($"An absolute sample of entity {entity} leaves out its rotation.");
                    _x[entity] = Compact.ReadVarSigned(body, ref p);
                    _y[entity] = Compact.ReadVarSigned(body, ref p);
                    _z[entity] = Compact.ReadVarSigned(body, ref p);
                    _known[entity] = true;
                }
                else
                {
                    // A difference needs something to continue from.
                    if (!_known[entity])
                        throw new FormatException($"A difference sample for entity {entity} has nothing to continue from.");
                    _x[entity] = Compact.ReadDelta(body, ref p, _x[entity]);
                    _y[entity] = Compact.ReadDelta(body, ref p, _y[entity]);
                    _z[entity] = Compact.ReadDelta(body, ref p, _z[entity]);
                }
                if (kind == BlockRecord.FullTurn)
                {
                    if (p + 6 > length)
                        throw new FormatException("A rotation runs past the end of the block.");
                    Buffer.BlockCopy(body, p, _scratch, 0, 6);
                    p += 6;
                    _rot[entity] = BlockRecord.Packed(_scratch);
                }
                else if (kind == BlockRecord.Turn)
                {
                    // The low two bits, the dropped component's index, are carried over. Each
                    // field is checked to fit 15 bits before it is packed back.
                    var from = _rot[entity];
                    var packed = from & 3UL;
                    for (var k = 0; k < 3; k++)
                    {
                        var element = BlockRecord.Field(from, k) + Compact.ReadVarSigned(body, ref p);
                        if (element is < 0 or > 32767)
                            throw new FormatException($"A turn of entity {entity} leaves the rotation range.");
                        packed |= (ulong)element << 2 + 15 * k;
                    }
                    _rot[entity] = packed;
                }
                // SameTurn reuses the stored rotation unchanged.
                BlockRecord.Unpack(_rot[entity], _scratch);
                var q = 0;
                float qx = 0, qy = 0, qz = 0, qw = 0;
                Compact.ReadQuaternion(_scratch, ref q, ref qx, ref qy, ref qz, ref qw);
                visit(new Record
                {
                    Kind = RecordKind.Sample, TimeMs = ms, Entity = entity,
                    X = _x[entity] * SampleEncoder.Step,
                    Y = _y[entity] * SampleEncoder.Step,
                    Z = _z[entity] * SampleEncoder.Step,
                    Qx = qx, Qy = qy, Qz = qz, Qw = qw,
                    State = (byte)(flag >> 1),
                });
            }
            else if (kind == BlockRecord.Event)
                visit(ReadEvent(body, length, ref p, ms));
            else
                throw new FormatException($"Unknown record kind {kind}.");
        }
    }

    /// <summary>Walks a body's event records, stepping over its samples.</summary>
    internal static void Events(byte[] body, int length, uint startMs, Action<Record> visit)
        => EventSpans(body, length, startMs, (_, _, record) => visit(record));

    /// <summary>
    /// As <see cref="Events"/>, and tells the visitor which bytes of <paramref name="body"/>
    /// the record came from. The span covers the length prefix and the payload; it
    /// excludes the record's time delta and type.
    /// </summary>
    /// <remarks>
    /// The records handed out alongside the spans are copies -- <see cref="Record.Payload"/>
    /// is a new array.
    /// </remarks>
    internal static void EventSpans(byte[] body, int length, uint startMs,
                                  Action<int, int, Record> visit)
    {
        if (body.Length != length)
            body = body.AsSpan(0, length).ToArray();
        var p = 0;
        var ms = startMs;
        while (p < length)
        {
            var kind = body[p++];
            ms += checked((uint)Compact.ReadVar(body, ref p));
            if (kind is BlockRecord.FullTurn or BlockRecord.SameTurn or BlockRecord.Turn)
            {
                // The entity id and flag byte are stepped over without the range check Decode
                // makes.
                Compact.ReadVar(body, ref p);
                if (p >= length)
                    throw new FormatException("A sample is cut off.");
                p++;
                // This covers three position fields, plus three differences for Turn. Each is
                // stepped over as one ReadVar, so this stays in step with Decode only while every
                // position and turn field is a single varint.
                var n = kind == BlockRecord.Turn ? 6 : 3;
                for (var k = 0; k < n; k++)
                    Compact.ReadVar(body, ref p);
                if (kind == BlockRecord.FullTurn)
                    p += 6;
                // The end check comes after all the reads, so a record that overruns is caught
                // here.
                if (p > length)
                    throw new FormatException("A rotation runs past the end of the block.");
            }
            else if (kind == BlockRecord.Event)
            {
                var type = Compact.ReadUInt16(body, ref p);
                // The span starts after the type, at the length prefix, and ends just past the
                // payload. A three-byte payload with a one-byte prefix gives end minus start = 4.
                var recordStart = p;
                var record = ReadEventPayload(body, length, ref p, ms, type);
                visit(recordStart, p, record);
            }
            else
                throw new FormatException($"Unknown record kind {kind}.");
        }
    }

    private static Record ReadEvent(byte[] body, int length, ref int p, uint ms)
    {
        var type = Compact.ReadUInt16(body, ref p);
        return ReadEventPayload(body, length, ref p, ms, type);
    }

    private static Record ReadEventPayload(byte[] body, int length, ref int p, uint ms, ushort type)
    {
        var n = Compact.ReadVar(body, ref p);
        // Checked against the bytes left before allocating, so a corrupt length cannot allocate
        // past the body.
        if (n > (ulong)(length - p))
            throw new FormatException("An event payload runs past the end.");
        var payload = new byte[n];
        Buffer.BlockCopy(body, p, payload, 0, (int)n);
        p += (int)n;
        // Qw 1 makes an event's unused rotation the identity, and Entity -1 marks it as belonging
        // to no entity.
        return new Record
        {
            Kind = RecordKind.Event, TimeMs = ms, Entity = -1,
            Qw = 1f, EventType = type, Payload = payload,
        };
    }
}
