/*
 * Turns the session header into a compact byte form and reads it back. Encode writes each field in
 * a fixed order through the private Writer, which grows its buffer as needed and writes integers
 * in a compact variable-length form and strings as length-prefixed UTF-8. Decode reads the same
 * order through the Reader, which rejects oversized counts, fields running past the end, an
 * unknown start mode and leftover bytes. Nothing in the bytes names a field, so any change to the
 * order must be made in both methods alike.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ForgeReplay;

// A loaded plugin: its GUID, its version, and its DLL's hash.
internal readonly record struct PluginEntry(
    String Guid, String Version, String DllHash);

// One loaded content package and its hash.
internal readonly record struct ContentEntry(
    String Package, String Hash);

// One roster slot at the session's opening, with its serialized loadout.
internal readonly record struct PlayerEntry(
    Int32 Slot, String Name, String Loadout = "");

// A named part and its content hash.
internal readonly record struct NamedHash(String Name, String Hash);

// How the recorder came into the level: at its launch, or joining one under way.
internal enum StartMode : Byte { Launch, MidJoin }

// The session's header: the build, plugins, content, rundown, seeds and
// roster a replay starts from.
internal sealed class ReplayHeader
{
    internal const UInt32 FormatVersion = 13;

    internal String ReplayVersion { get; set; } = "";
    internal Int32 GameRevision { get; set; }

    // All loaded plugins.
    internal List<PluginEntry> Plugins { get; set; } = new();

    // The loaded content packages.
    internal List<ContentEntry> Content { get; set; } = new();

    // The session's rundown.
    internal UInt32 RundownId { get; set; }
    internal String RundownName { get; set; } = "";
    internal Int32 Tier { get; set; }
    internal Int32 Index { get; set; }

    // The run's seeds.
    internal Int32 BuildSeed { get; set; }
    internal Int32 HostIdSeed { get; set; }
    internal Int32 SessionSeed { get; set; }

    // The generation data's hash, and the hashes of its sections.
    internal String GenerationHash { get; set; } = "";
    internal List<NamedHash> GenerationSections { get; set; } = new();

    internal String RecorderName { get; set; } = "";
    /// <summary>
    /// -1 means no slot; it goes through the signed form, so the negative value round-trips.
    /// </summary>
    internal Int32 RecorderSlot { get; set; } = -1;
    internal Boolean RecorderIsHost { get; set; }
    internal StartMode Start { get; set; }
    internal List<PlayerEntry> Players { get; set; } = new();

    internal byte[] Encode()
    {
        var w = new Writer();
        w.Text(ReplayVersion);
        w.Int(GameRevision);
        w.Count(Plugins.Count);
        foreach (var p in Plugins) { w.Text(p.Guid); w.Text(p.Version); w.Text(p.DllHash); }
        // RundownId is unsigned and uses the plain variable form, while Tier and Index use the
        // signed one.
        w.Var(RundownId); w.Int(Tier); w.Int(Index);
        w.Int(BuildSeed); w.Int(HostIdSeed); w.Int(SessionSeed);
        w.Text(GenerationHash);
        w.Count(GenerationSections.Count);
        foreach (var s in GenerationSections) { w.Text(s.Name); w.Text(s.Hash); }
        // Decode treats only a 1 byte as true, so any other value reads back as false.
        w.Text(RecorderName); w.Int(RecorderSlot); w.Byte(RecorderIsHost ? (Byte)1 : (Byte)0);
        w.Byte((Byte)Start);
        w.Count(Players.Count);
        foreach (var p in Players) { w.Int(p.Slot); w.Text(p.Name); w.Text(p.Loadout); }
        // Content and RundownName come after the roster in the byte layout, not where they are
        // declared; Decode reads them in this same trailing position.
        w.Count(Content.Count);
        foreach (var c in Content) { w.Text(c.Package); w.Text(c.Hash); }
        w.Text(RundownName);
        return w.ToArray();
    }

    // Decoding is bounded by the data, not by the declared counts: a lying
    // count is a FormatException, never a multi-gigabyte allocation.
    internal static ReplayHeader Decode(Byte[] data)
    {
        var r = new Reader(data);
        // Object initializers run in written order, so the version is read before the revision,
        // matching Encode.
        var h = new ReplayHeader { ReplayVersion = r.Text(), GameRevision = r.Int() };
        var plugins = r.Count();
        for (var i = 0; i < plugins; i++)
            h.Plugins.Add(new PluginEntry(r.Text(), r.Text(), r.Text()));
        // A value beyond 32 bits overflows.
        h.RundownId = checked((UInt32)r.Var());
        h.Tier = r.Int(); h.Index = r.Int();
        h.BuildSeed = r.Int(); h.HostIdSeed = r.Int(); h.SessionSeed = r.Int();
        h.GenerationHash = r.Text();
        var sections = r.Count();
        for (var i = 0; i < sections; i++)
            h.GenerationSections.Add(new NamedHash(r.Text(), r.Text()));
        h.RecorderName = r.Text(); h.RecorderSlot = r.Int();
        h.RecorderIsHost = r.Byte() == 1;
        var startRaw = r.Byte();
        // Only 0 and 1 name a StartMode, so any larger byte is refused before the cast.
        if (startRaw > 1)
            throw new FormatException("The start mode " + startRaw + " is unknown.");
        h.Start = (StartMode)startRaw;
        var players = r.Count();
        for (var i = 0; i < players; i++)
            h.Players.Add(new PlayerEntry(r.Int(), r.Text(), r.Text()));
        var content = r.Count();
        for (var i = 0; i < content; i++)
            h.Content.Add(new ContentEntry(r.Text(), r.Text()));
        h.RundownName = r.Text();
        // Rejects a header with trailing bytes, so a layout mismatch surfaces here instead of
        // passing unnoticed.
        r.End();
        return h;
    }

    private sealed class Writer
    {
        /// <summary>
        /// Starts at 256 bytes; ToArray returns only the written prefix.
        /// </summary>
        private Byte[] _buffer = new Byte[256];
        private Int32 _position;

        internal Byte[] ToArray()
        {
            var result = new Byte[_position];
            Array.Copy(_buffer, result, _position);
            return result;
        }

        private void Room(Int32 extra)
        {
            // Grows to double the size or to the exact need, whichever is larger: at length 256,
            // position 250 and 10 more bytes, the buffer becomes 512.
            if (_position + extra > _buffer.Length)
                Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _position + extra));
        }

        internal void Byte(Byte b) { Room(1); _buffer[_position++] = b; }

        internal void Var(UInt64 v)
        {
            // Reserves 10 bytes up front so the compact write has room without growing partway
            // through a value.
            Room(10);
            ForgeCore.Compact.WriteVar(_buffer, ref _position, v);
        }

        // Signed values go through the compact signed form.
        internal void Int(Int32 v)
        {
            Room(10);
            ForgeCore.Compact.WriteVarSigned(_buffer, ref _position, v);
        }

        /// <summary>
        /// Counts and lengths use the unsigned variable form.
        /// </summary>
        internal void Count(Int32 v) => Var((UInt64)v);

        internal void Text(String s) => Bytes(Encoding.UTF8.GetBytes(s));

        internal void Bytes(Byte[] bytes)
        {
            Count(bytes.Length);
            Room(bytes.Length);
            Array.Copy(bytes, 0, _buffer, _position, bytes.Length);
            _position += bytes.Length;
        }
    }

    private sealed class Reader
    {
        /// <summary>
        /// 1 &lt;&lt; 20 is 1,048,576, the largest count any list or byte field may claim.
        /// </summary>
        private const Int32 MaxItems = 1 << 20;

        private readonly Byte[] _data;
        private Int32 _position;

        internal Reader(Byte[] data) { _data = data; }

        internal Byte Byte()
        {
            if (_position >= _data.Length) throw new FormatException("The header is cut off.");
            return _data[_position++];
        }

        internal UInt64 Var()
        {
            return ForgeCore.Compact.ReadVar(_data, ref _position);
        }

        /// <summary>
        /// A decoded value outside Int32 throws OverflowException, not FormatException.
        /// </summary>
        internal Int32 Int() => checked((Int32)ForgeCore.Compact.ReadVarSigned(_data, ref _position));

        internal Int32 Count()
        {
            var value = Var();
            // A count equal to MaxItems is still accepted; only larger ones throw.
            if (value > MaxItems) throw new FormatException("A header list claims " + value + " items.");
            return (Int32)value;
        }

        internal String Text() => Encoding.UTF8.GetString(Bytes());

        internal Byte[] Bytes()
        {
            var length = Count();
            // Checks the claimed length against the bytes actually left before allocating, so the
            // allocation never exceeds the input.
            if (_position + length > _data.Length) throw new FormatException("A header field runs past the end.");
            var result = new Byte[length];
            Array.Copy(_data, _position, result, 0, length);
            _position += length;
            return result;
        }

        internal void End()
        {
            // The message reports how many bytes were left unread.
            if (_position != _data.Length) throw new FormatException("The header has " + (_data.Length - _position) + " unread bytes.");
        }
    }
}
