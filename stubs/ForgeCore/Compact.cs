// Replacement for the plug-in maker's ForgeCore library, written from the plug-in's calls.
// Compact byte encodings: LEB128 varints (7 bits a byte, high bit = more, at most 10 bytes), zigzag
// signed values, one-varint deltas, fixed little-endian UInt16 and a 6-byte "smallest three" quaternion.
namespace ForgeCore;

public static class Compact
{
    public const int MaxVarBytes = 10;

    public static ulong ZigZag(long value) => (ulong)((value << 1) ^ (value >> 63));

    public static long UnZigZag(ulong value) => (long)(value >> 1) ^ -(long)(value & 1);

    public static void WriteVar(byte[] buffer, ref int at, ulong value)
    {
        while (value >= 0x80)
        {
            buffer[at++] = (byte)(value | 0x80);
            value >>= 7;
        }
        buffer[at++] = (byte)value;
    }

    public static ulong ReadVar(byte[] buffer, ref int at)
    {
        ulong value = 0;
        for (int i = 0, shift = 0; i < MaxVarBytes; i++, shift += 7)
        {
            if ((uint)at >= (uint)buffer.Length) throw new FormatException("A varint is cut off.");
            byte b = buffer[at++];
            if (i == MaxVarBytes - 1 && b > 1) throw new FormatException("A varint overflows 64 bits.");
            value |= (ulong)(b & 0x7F) << shift;
            if (b < 0x80) return value;
        }
        throw new FormatException("A varint is longer than 10 bytes.");
    }

    public static void WriteVarSigned(byte[] buffer, ref int at, long value) => WriteVar(buffer, ref at, ZigZag(value));

    public static long ReadVarSigned(byte[] buffer, ref int at) => UnZigZag(ReadVar(buffer, ref at));

    // A delta is exactly one varint: the zigzag of (value - previous).
    public static void WriteDelta(byte[] buffer, ref int at, long previous, long value) => WriteVar(buffer, ref at, ZigZag(value - previous));

    public static long ReadDelta(byte[] buffer, ref int at, long previous) => previous + UnZigZag(ReadVar(buffer, ref at));

    public static void WriteUInt16(byte[] buffer, ref int at, ushort value)
    {
        buffer[at++] = (byte)value;
        buffer[at++] = (byte)(value >> 8);
    }

    public static ushort ReadUInt16(byte[] buffer, ref int at)
    {
        if (at < 0 || at + 2 > buffer.Length) throw new FormatException("A 16-bit value is cut off.");
        ushort value = (ushort)(buffer[at] | buffer[at + 1] << 8);
        at += 2;
        return value;
    }

    const float Range = 0.70710678f; // a kept component of a unit quaternion lies within ±1/√2
    const int FieldMax = 32767;

    // 48 bits little-endian: bits 0-1 index of the dropped (largest) component, then the other three
    // components in x,y,z,w order as 15-bit fields at bits 2, 17 and 32. The dropped one is made positive.
    public static void WriteQuaternion(byte[] buffer, ref int at, float x, float y, float z, float w)
    {
        Span<float> c = stackalloc float[] { x, y, z, w };
        float length = MathF.Sqrt(x * x + y * y + z * z + w * w);
        if (!(length > 1e-6f) || float.IsInfinity(length)) { c[0] = c[1] = c[2] = 0f; c[3] = 1f; length = 1f; }
        int drop = 0;
        for (int i = 0; i < 4; i++)
        {
            c[i] /= length;
            if (MathF.Abs(c[i]) > MathF.Abs(c[drop])) drop = i;
        }
        float sign = c[drop] < 0f ? -1f : 1f;
        ulong packed = (ulong)drop;
        for (int i = 0, k = 0; i < 4; i++)
        {
            if (i == drop) continue;
            float v = Math.Clamp(c[i] * sign / Range, -1f, 1f);
            ulong field = (ulong)Math.Clamp((int)MathF.Round((v + 1f) * 0.5f * FieldMax), 0, FieldMax);
            packed |= field << (2 + 15 * k++);
        }
        for (int i = 0; i < 6; i++) { buffer[at++] = (byte)packed; packed >>= 8; }
    }

    public static void ReadQuaternion(byte[] buffer, ref int at, ref float x, ref float y, ref float z, ref float w)
    {
        if (at < 0 || at + 6 > buffer.Length) throw new FormatException("A rotation is cut off.");
        ulong packed = 0;
        for (int i = 5; i >= 0; i--) packed = packed << 8 | buffer[at + i];
        at += 6;
        int drop = (int)(packed & 3);
        Span<float> c = stackalloc float[4];
        float sum = 0f;
        for (int i = 0, k = 0; i < 4; i++)
        {
            if (i == drop) continue;
            float field = (packed >> (2 + 15 * k++)) & FieldMax;
            c[i] = (field / FieldMax * 2f - 1f) * Range;
            sum += c[i] * c[i];
        }
        c[drop] = MathF.Sqrt(MathF.Max(0f, 1f - sum));
        x = c[0]; y = c[1]; z = c[2]; w = c[3];
    }
}
