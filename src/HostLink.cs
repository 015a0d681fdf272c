/*
 * Packs the host's per-tick records into one-byte-headed packets, and reads them back into an
 * IRecords sink. A second, varint-only form of the same records is written through PayloadWriter.
 * Writer appends records after a reserved header byte, and Seal stamps the packet type and returns
 * a copy. Read checks the type byte and size, then runs Walk twice over the same bytes: the first
 * pass only validates and finds the largest age, and the second feeds the sink with each record's
 * offset from that age. WriteLink and ReadLink carry a versioned block of per-player totals, and
 * the version decides whether pack and supply counts follow.
 */
namespace ForgeReplay;

using ForgeCore;

// The host's per-tick report. Every record carries its age on the host. Read turns each age into an offset
// from the oldest record in the packet, so a demonstration replays the host's own timing.
// Version 3 adds the host's looked-at ray.
internal static class HostLink
{
    /// <summary>
    /// The packet's first byte; Read rejects any packet that starts with another value.
    /// </summary>
    internal const byte DataPacket = 72;
    /// <summary>
    /// Records begin at this offset. Writer reserves the slot by starting its length at one and
    /// fills it in Seal.
    /// </summary>
    internal const int HeaderBytes = 1;
    /// <summary>
    /// Read refuses longer input, and Writer's buffer is exactly this size.
    /// </summary>
    internal const int MaxPacketBytes = 1000;
    /// <summary>
    /// The hit flag byte's lethal bit (bit 6). The writer sets it and Walk tests it with the same
    /// constant.
    /// </summary>
    internal const int LethalBit = 0x40, Version = 3;
    // Version 2 added outgoing totals, then the host's side of picking packs up; extended is what lets
    // ReadLink tell the two apart, so the writer has to carry every count it extends in step with its mask.
    internal const int RecordHit = 1, RecordWake = 2, RecordSnapshot = 3, RecordHurt = 4, RecordSupply = 5, RecordPack = 6, RecordRay = 7;
    /// <summary>
    /// Bounds checked on each decoded field, where one value past its bound fails the whole packet.
    /// MaxAgeMs is 600000 ms, ten minutes, and a taken value of 100000 tenths is 10000.0.
    /// </summary>
    internal const uint MaxTakenTenths = 100000, MaxPlayerTenths = 1000000, MaxAgeMs = 600000, MaxDistanceCm = 100000, MaxCount = 1000000, MaxDamageTenths = 100000000;
    /// <summary>
    /// The highest hurt kind accepted in the low three bits of a hurt record, and the highest
    /// supply kind byte.
    /// </summary>
    internal const int MaxHurtKind = 6, MaxSupplyKind = 2;

    /// <summary>
    /// Read calls these only after the whole packet has passed the checking pass, one call per
    /// record in written order.
    /// </summary>
    internal interface IRecords
    {
        void OnHit(in HostHit hit);
        void OnWake(in HostWake wake);
        /// <summary>
        /// totals has four entries indexed by slot, and slots missing from mask are zero. It is
        /// Walk's stack buffer, which the next snapshot record overwrites, so a sink copies
        /// whatever it keeps.
        /// </summary>
        void OnSnapshot(int mask, ReadOnlySpan<HostTotals> totals);
        void OnHurt(in HostHurt hurt);
        void OnSupply(in HostSupply supply);
        void OnPack(in HostPack pack);
        void OnRay(in HostRay ray);
    }

    // True only when the whole packet decodes; nothing from a packet that doesn't reaches the sink.
    internal static bool Read(byte[] data, IRecords into)
    {
        // A packet holding only the header byte is refused, so an empty Writer's output never
        // reaches a sink.
        if (data == null || data.Length <= HeaderBytes || data.Length > MaxPacketBytes || data[0] != DataPacket)
        {
            return false;
        }
        // After the first pass, span holds the largest age in the packet. For ages 300, 120 and 0
        // it is 300, and the offsets handed out become 0, 180 and 300.
        uint span = 0;
        if (!Walk(data, null, ref span))   // judges the frame before anything is accepted from it
        {
            return false;
        }
        // Same bytes and same checks as the first pass, which already returned true, so the result
        // can be ignored. Here span is only read.
        Walk(data, into, ref span);        // the shape was judged above, so this builds rather than re-checks
        return true;
    }

    // One pass over the records. With no sink it only judges the frame and finds the oldest age; with one it
    // hands each record over, timed against that age.
    private static bool Walk(byte[] data, IRecords into, ref uint span)
    {
        // at advances through fixed bytes and ReadVar alike, and every bounds test compares it
        // with data.Length.
        int at = HeaderBytes;
        // Reused by every snapshot record in the packet.
        Span<HostTotals> per = stackalloc HostTotals[4];
        try
        {
            while (at < data.Length)
            {
                byte kind = data[at++];
                switch (kind)
                {
                    case RecordHit:
                    {
                        // Needs the flags byte and two key bytes; the four varints that follow are
                        // left to ReadVar.
                        if (at + 3 > data.Length) { return false; }
                        byte flags = data[at++];
                        // Flags bits 0-1 are the kind, 2-3 the slot, 4-5 the limb, 6 lethal and 7
                        // behind, matching Writer.Hit.
                        int slot = (flags >> 2) & 3, limbCode = (flags >> 4) & 3;
                        // The key is little-endian, low byte first.
                        ushort key = (ushort)(data[at] | (data[at + 1] << 8));
                        at += 2;
                        // Order is taken, age, gear, distance, and Writer.Hit emits them in the
                        // same order.
                        ulong taken = ForgeCore.Compact.ReadVar(data, ref at), age = ForgeCore.Compact.ReadVar(data, ref at), gear = ForgeCore.Compact.ReadVar(data, ref at), distance = ForgeCore.Compact.ReadVar(data, ref at);
                        // Beyond any real value.
                        if (taken > MaxTakenTenths || age > MaxAgeMs || gear > uint.MaxValue || distance > MaxDistanceCm) { return false; }
                        // Only the checking pass widens span. The delivering pass reuses the final
                        // value, so span minus age never goes below zero.
                        if (into is null) { span = Math.Max(span, (uint)age); }
                        // Two bits allow four limb codes, but only 0 to 2 are accepted.
                        if (limbCode == 3) { return false; }
                        // Offset is span minus this record's age: with span 300 and age 120 the
                        // hit lands at 180 ms.
                        if (into is not null) { into.OnHit(new HostHit(key, flags & 3, slot, limbCode, (flags & LethalBit) != 0, (flags & 0x80) != 0, (uint)taken, (uint)gear, (uint)distance, span - (uint)age)); }
                        break;
                    }
                    case RecordWake:
                    {
                        // Two key bytes, the flags byte and the last byte. The optional propagator
                        // key is checked separately below.
                        if (at + 4 > data.Length) { return false; }
                        ushort key = (ushort)(data[at] | (data[at + 1] << 8));
                        at += 2;
                        byte flags = data[at++], last = data[at++];
                        // Bit 5 announces two more key bytes before the age varint, as Writer.Wake
                        // writes them.
                        bool hasPropagator = (flags & 0x20) != 0;
                        ushort propagatorKey = 0;
                        if (hasPropagator)
                        {
                            if (at + 2 > data.Length) { return false; }
                            propagatorKey = (ushort)(data[at] | (data[at + 1] << 8));
                            at += 2;
                        }
                        ulong age = ForgeCore.Compact.ReadVar(data, ref at);
                        // The last byte's low three bits (at most 4 accepted) and bits 3 to 6 are
                        // unpacked here.
                        int detection = last & 7, action = (last >> 3) & 15;
                        // A detection past the last one, and the two bits no layout leaves room to mean.
                        if (age > MaxAgeMs || detection > 4 || (flags & 0xC0) != 0) { return false; }
                        if (into is null) { span = Math.Max(span, (uint)age); }
                        if (into is not null) { into.OnWake(new HostWake(key, (flags & 1) != 0, (flags & 2) != 0, (flags >> 2) & 7, detection, action, hasPropagator, propagatorKey, span - (uint)age)); }
                        break;
                    }
                    case RecordSnapshot:
                    {
                        if (at >= data.Length) { return false; }
                        byte mask = data[at++];
                        if ((mask & ~0xF) != 0) { return false; }   // past the four players a lobby holds
                        per.Clear();   // players the host can't see read as zero
                        // Players follow in ascending slot order, ten varints each, all passed
                        // through Damage and Count.
                        for (int slot = 0; slot < 4; slot++)
                        {
                            if ((mask & (1 << slot)) != 0)
                            {
                                per[slot] = new HostTotals {
                                    BulletTenths = Damage(data, ref at), MeleeTenths = Damage(data, ref at), ExplosionTenths = Damage(data, ref at),
                                    Kills = Count(data, ref at), Landed = Count(data, ref at), Weak = Count(data, ref at), Backstabs = Count(data, ref at), Woken = Count(data, ref at),
                                    Packs = Count(data, ref at), Supplied = Count(data, ref at) };
                            }
                        }
                        // Snapshots carry no age, so they neither widen span nor get an offset.
                        if (into is not null) { into.OnSnapshot(mask, per); }
                        break;
                    }
                    case RecordHurt:
                    {
                        if (at + 4 > data.Length) { return false; }
                        // Only the low two bits of the slot byte are used.
                        int slot = data[at++] & 3;
                        byte last = data[at++];
                        ushort enemyKey = (ushort)(data[at] | (data[at + 1] << 8));
                        at += 2;
                        // The last byte holds the kind in bits 0-2, the player code in bits 3-5,
                        // and bits 6-7 must be zero.
                        int hurtKind = last & 7, fromPlayerCode = (last >> 3) & 7;
                        ulong damage = ForgeCore.Compact.ReadVar(data, ref at), age = ForgeCore.Compact.ReadVar(data, ref at);
                        if (hurtKind > MaxHurtKind || fromPlayerCode > 4 || damage > MaxPlayerTenths || age > MaxAgeMs || (last & 0xC0) != 0) { return false; }
                        if (into is null) { span = Math.Max(span, (uint)age); }
                        // Code 0 becomes -1 and codes 1 to 4 become slots 0 to 3, undoing the plus
                        // one in Writer.Hurt.
                        if (into is not null) { into.OnHurt(new HostHurt(slot, hurtKind, fromPlayerCode - 1, enemyKey, (uint)damage, span - (uint)age)); }
                        break;
                    }
                    case RecordSupply:
                    {
                        if (at + 3 > data.Length) { return false; }
                        // Both slot bytes are masked to two bits, and the kind byte is
                        // range-checked instead.
                        int giver = data[at++] & 3, receiver = data[at++] & 3;
                        byte supplyKind = data[at++];
                        ulong age = ForgeCore.Compact.ReadVar(data, ref at);
                        if (supplyKind > MaxSupplyKind || age > MaxAgeMs) { return false; }
                        if (into is null) { span = Math.Max(span, (uint)age); }
                        if (into is not null) { into.OnSupply(new HostSupply(giver, receiver, supplyKind, span - (uint)age)); }
                        break;
                    }
                    case RecordPack:
                    {
                        if (at >= data.Length) { return false; }
                        int slot = data[at++] & 3;
                        ulong age = ForgeCore.Compact.ReadVar(data, ref at);
                        if (age > MaxAgeMs) { return false; }
                        if (into is null) { span = Math.Max(span, (uint)age); }
                        if (into is not null) { into.OnPack(new HostPack(slot, span - (uint)age)); }
                        break;
                    }
                    case RecordRay:
                    {
                        if (at >= data.Length) { return false; }
                        byte last = data[at++];
                        ulong age = ForgeCore.Compact.ReadVar(data, ref at);
                        // Only bits 0 to 2 may be set: bits 0-1 are the slot and bit 2 the hit
                        // flag.
                        if (age > MaxAgeMs || (last & 0xF8) != 0) { return false; }
                        if (into is null) { span = Math.Max(span, (uint)age); }
                        if (into is not null) { into.OnRay(new HostRay(last & 3, (last & 4) != 0, span - (uint)age)); }
                        break;
                    }
                    default:
                        return false;   // a kind no writer makes: reject rather than skip in whichever way writer and reader then disagreed
                }
            }
            // Reached only when the records end exactly at the end of the data.
            return true;
        }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Damage and Count throw FormatException on an out-of-range total. Walk's catch turns that
    /// into false, so a bad snapshot total rejects the packet like any other bad field.
    /// </summary>
    private static uint Damage(byte[] data, ref int at) { ulong value = ForgeCore.Compact.ReadVar(data, ref at); if (value > MaxDamageTenths) { throw new FormatException("A damage total is out of range."); } return (uint)value; }
    private static uint Count(byte[] data, ref int at) { ulong value = ForgeCore.Compact.ReadVar(data, ref at); if (value > MaxCount) { throw new FormatException("A count is out of range."); } return (uint)value; }

    internal static void WriteHit(PayloadWriter w, int entity, in HostHit h)
    {
        // This varint form orders fields differently from the packet: entity, kind, slot, taken,
        // limb, then lethal as bit 0 and behind as bit 1, gear, distance and age.
        w.U((ulong)entity).U((ulong)h.Kind).U((ulong)h.Slot).U(h.TakenTenths).U((ulong)h.Limb).U((ulong)((h.Lethal ? 1 : 0) | (h.Behind ? 2 : 0))).U(h.Gear).U(h.DistanceCm).U(h.AgeMs);
    }

    internal static void WriteWake(PayloadWriter w, int entity, int propagatorEntity, in HostWake k)
    {
        // A negative propagator entity is written as 0 and any other is shifted up by one, so
        // entity 5 is stored as 6.
        w.U((ulong)entity).U(k.Propagated ? 1UL : 0UL).U((ulong)k.Detection).U(k.Heard ? 1UL : 0UL).U((ulong)k.Player).U((ulong)k.Action).U(propagatorEntity < 0 ? 0UL : (ulong)(propagatorEntity + 1L)).U(k.AgeMs);
    }

    // Version 2 marks a live link whose totals carry packs and supplies; version 1 is the older live link without them.
    internal static void WriteLink(PayloadWriter w, bool live, int mask, ReadOnlySpan<HostTotals> totals)
    {
        // A link that isn't live is just the version 0; ReadLink then reads nothing further.
        w.U(live ? 2UL : 0UL);
        if (!live) { return; }
        w.U((ulong)(mask & 0xF));
        for (int slot = 0; slot < 4; slot++)
        {
            if ((mask & (1 << slot)) == 0) { continue; }
            HostTotals total = totals[slot];
            w.U(total.BulletTenths).U(total.MeleeTenths).U(total.ExplosionTenths).U(total.Kills).U(total.Landed).U(total.Weak).U(total.Backstabs).U(total.Woken).U(total.Packs).U(total.Supplied);
        }
    }

    internal static HostTotals[] ReadLink(PayloadReader read, out bool live, out int mask, out bool extended)
    {
        // Any version other than 1 or 2 reads as not live, with mask 0 and all four totals zero.
        int version = (int)read.U();
        live = version == 1 || version == 2;
        extended = version == 2;
        mask = 0;
        HostTotals[] totals = new HostTotals[4];
        if (!live) { return totals; }
        mask = (int)read.U() & 0xF;
        for (int slot = 0; slot < 4; slot++)
        {
            if ((mask & (1 << slot)) == 0) { continue; }
            // Version 1 stops after Woken, so Packs and Supplied stay zero for it.
            totals[slot] = new HostTotals {
                BulletTenths = (uint)read.U(), MeleeTenths = (uint)read.U(), ExplosionTenths = (uint)read.U(),
                Kills = (uint)read.U(), Landed = (uint)read.U(), Weak = (uint)read.U(), Backstabs = (uint)read.U(), Woken = (uint)read.U(),
                Packs = extended ? (uint)read.U() : 0u, Supplied = extended ? (uint)read.U() : 0u };
        }
        return totals;
    }

    internal static void WriteHurt(PayloadWriter w, in HostHurt h, int entity)
    {
        // FromPlayer is shifted by one so -1 is stored as 0, and the entity uses the same
        // 0-means-none shift as WriteWake.
        w.U((ulong)h.Slot).U((ulong)h.Kind).U(h.DamageTenths).U((ulong)(h.FromPlayer + 1)).U(entity < 0 ? 0UL : (ulong)(entity + 1L)).U(h.AgeMs);
    }

    internal static void WriteSupply(PayloadWriter w, in HostSupply s)
    {
        w.U((ulong)s.Giver).U((ulong)s.Receiver).U((ulong)s.Kind).U(s.AgeMs);
    }

    internal static void WritePack(PayloadWriter w, in HostPack p)
    {
        w.U((ulong)p.Slot).U(p.AgeMs);
    }

    internal static void WriteRay(PayloadWriter w, in HostRay r)
    {
        w.U((ulong)r.Slot).U(r.Hit ? 1UL : 0UL).U(r.AgeMs);
    }

    internal sealed class Writer
    {
        private readonly byte[] _buffer = new byte[MaxPacketBytes];
        /// <summary>
        /// Starts at one to leave the header byte for Seal; Empty tests this same value.
        /// </summary>
        private int _length = 1;
        internal bool Empty { get { return _length == 1; } }
        /// <summary>
        /// True once more than 936 bytes are used. The record methods don't test room themselves,
        /// so a caller checks Full between appends.
        /// </summary>
        internal bool Full { get { return _length > MaxPacketBytes - 64; } }
        internal int Length { get { return _length; } }
        /// <summary>
        /// Drops the pending records without sealing them.
        /// </summary>
        internal void Reset() { _length = 1; }

        internal void Hit(in HostHit hit)
        {
            _buffer[_length++] = RecordHit;
            // The layout Walk unpacks for a hit; LethalBit is shared so bit 6 means the same on
            // both sides.
            _buffer[_length++] = (byte)((hit.Kind & 3) | ((hit.Slot & 3) << 2) | ((hit.Limb & 3) << 4) | (hit.Lethal ? LethalBit : 0) | (hit.Behind ? 0x80 : 0));
            _buffer[_length++] = (byte)hit.Key;
            _buffer[_length++] = (byte)(hit.Key >> 8);
            ForgeCore.Compact.WriteVar(_buffer, ref _length, hit.TakenTenths);
            ForgeCore.Compact.WriteVar(_buffer, ref _length, hit.AgeMs);
            ForgeCore.Compact.WriteVar(_buffer, ref _length, hit.Gear);
            ForgeCore.Compact.WriteVar(_buffer, ref _length, hit.DistanceCm);
        }

        internal void Wake(in HostWake wake)
        {
            _buffer[_length++] = RecordWake;
            _buffer[_length++] = (byte)wake.Key;
            _buffer[_length++] = (byte)(wake.Key >> 8);
            // Detection goes in bits 2-4 and the propagator flag in bit 5; Walk rejects bits 6-7.
            _buffer[_length++] = (byte)((wake.Propagated ? 1 : 0) | (wake.Heard ? 2 : 0) | ((wake.Detection & 7) << 2) | (wake.HasPropagator ? 0x20 : 0));
            // Player takes the low three bits and action bits 3 to 6.
            _buffer[_length++] = (byte)((wake.Player & 7) | ((wake.Action & 15) << 3));
            if (wake.HasPropagator)
            {
                _buffer[_length++] = (byte)wake.PropagatorKey;
                _buffer[_length++] = (byte)(wake.PropagatorKey >> 8);
            }
            ForgeCore.Compact.WriteVar(_buffer, ref _length, wake.AgeMs);
        }

        internal void Hurt(in HostHurt hurt)
        {
            _buffer[_length++] = RecordHurt;
            _buffer[_length++] = (byte)(hurt.Slot & 3);
            // Adding one makes a FromPlayer of -1 encode as 0 in bits 3-5.
            _buffer[_length++] = (byte)((hurt.Kind & 7) | (((hurt.FromPlayer + 1) & 7) << 3));
            _buffer[_length++] = (byte)hurt.EnemyKey;
            _buffer[_length++] = (byte)(hurt.EnemyKey >> 8);
            ForgeCore.Compact.WriteVar(_buffer, ref _length, hurt.DamageTenths);
            ForgeCore.Compact.WriteVar(_buffer, ref _length, hurt.AgeMs);
        }

        internal void Supply(in HostSupply supply)
        {
            _buffer[_length++] = RecordSupply;
            _buffer[_length++] = (byte)(supply.Giver & 3);
            _buffer[_length++] = (byte)(supply.Receiver & 3);
            _buffer[_length++] = (byte)(supply.Kind & 3);
            ForgeCore.Compact.WriteVar(_buffer, ref _length, supply.AgeMs);
        }

        internal void Pack(in HostPack pack)
        {
            _buffer[_length++] = RecordPack;
            _buffer[_length++] = (byte)(pack.Slot & 3);
            ForgeCore.Compact.WriteVar(_buffer, ref _length, pack.AgeMs);
        }

        internal void Ray(in HostRay ray)
        {
            _buffer[_length++] = RecordRay;
            // Slot in bits 0-1 and hit in bit 2, the only bits Walk allows.
            _buffer[_length++] = (byte)((ray.Slot & 3) | (ray.Hit ? 4 : 0));
            ForgeCore.Compact.WriteVar(_buffer, ref _length, ray.AgeMs);
        }

        internal void Snapshot(int mask, ReadOnlySpan<HostTotals> totals)
        {
            _buffer[_length++] = RecordSnapshot;
            // Only the four slot bits are kept, and the same masked value decides which players
            // are written below.
            _buffer[_length++] = (byte)(mask & 0xF);
            for (int slot = 0; slot < 4; slot++)
            {
                if ((mask & (1 << slot)) == 0) { continue; }
                HostTotals total = totals[slot];
                ForgeCore.Compact.WriteVar(_buffer, ref _length, total.BulletTenths);
                ForgeCore.Compact.WriteVar(_buffer, ref _length, total.MeleeTenths);
                ForgeCore.Compact.WriteVar(_buffer, ref _length, total.ExplosionTenths);
                ForgeCore.Compact.WriteVar(_buffer, ref _length, total.Kills);
                ForgeCore.Compact.WriteVar(_buffer, ref _length, total.Landed);
                ForgeCore.Compact.WriteVar(_buffer, ref _length, total.Weak);
                ForgeCore.Compact.WriteVar(_buffer, ref _length, total.Backstabs);
                ForgeCore.Compact.WriteVar(_buffer, ref _length, total.Woken);
                ForgeCore.Compact.WriteVar(_buffer, ref _length, total.Packs);
                ForgeCore.Compact.WriteVar(_buffer, ref _length, total.Supplied);
            }
        }

        // Nothing rides after the last record: a reader stops wherever the records stop.
        internal byte[] Seal()
        {
            // The type byte is stamped at seal time, not when records are appended.
            _buffer[0] = DataPacket;
            byte[] body = new byte[_length];
            // The finished body is handed off as a copy, so the scratch buffer is free for the next packet.
            System.Buffer.BlockCopy(_buffer, 0, body, 0, _length);
            // Leaves the writer empty for the next packet, as Reset does.
            _length = 1;
            return body;
        }
    }
}

/// <summary>One player's running totals as the host counts them: damage in tenths, the rest as counts.</summary>
internal struct HostTotals
{
    /// <summary>
    /// This field order is the order Snapshot and WriteLink write and Walk and ReadLink read.
    /// </summary>
    internal uint BulletTenths, MeleeTenths, ExplosionTenths, Kills, Landed, Weak, Backstabs, Woken, Packs, Supplied;
}
