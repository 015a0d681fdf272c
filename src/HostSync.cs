using System;
using Agents;
using Enemies;
using ForgeCore;
using GameData;
using LevelGeneration;

namespace ForgeReplay;

/// <summary>
/// The host's side of the shared record. While recording with a viewer present, the host
/// batches what its own game resolved (hits, wakings, hurts, supplies, pack uses, light rays)
/// and sends it to every peer, together with a periodic snapshot of the players' totals.
/// A peer writes what it receives from the host into its own record.
/// </summary>
internal static class HostSync
{
    /// <summary>
    /// A pending batch is sent once its first record is at least this old, even if the batch is not
    /// full.
    /// </summary>
    private const uint SendEveryMs = 100;
    private const uint SnapshotEveryMs = 20000;

    private static NetBytes? _records;
    private static NetChannel? _net;

    /// <summary>
    /// TickCount64 is cut to 32 bits, so it wraps about every 49.7 days; unsigned subtraction keeps
    /// intervals correct across the wrap.
    /// </summary>
    private static uint Clock => (uint)Environment.TickCount64;

    internal static void Install()
    {
        var net = Net.Open("EvtaNix.ForgeReplay");
        net.Content = "frpl-" + 13u;
        _records = net.Bytes("records", 3, OnData, NetDelivery.Reliable, 1000);
        // A peer that has finished syncing is sent a fresh snapshot at once.
        net.PeerSynced += _ => _resnap = true;
        _net = net;
        Net.WorldChanged += WorldChanged;
    }

    /// <summary>
    /// Whether records are sent: this is the host, a peer is connected, and recording is on.
    /// </summary>
    internal static bool Sending
    {
        get
        {
            var net = _net;
            return net != null && net.IsHost && net.AnyPeer && Rec.On;
        }
    }

    /// <summary>When the pending batch's first record was written.</summary>
    private static uint _openMs;

    /// <summary>
    /// Milliseconds since the pending batch's first record, capped at 600000; e.g. batch opened at
    /// 5000, record at 5230 gives 230. It must run before the record is added, since it reads
    /// Out.Empty.
    /// </summary>
    private static uint Offset()
    {
        uint now = Clock;
        if (Out.Empty) _openMs = now;
        return Math.Min(now - _openMs, 600000u);
    }

    private static readonly HostLink.Writer Out = new();
    private static readonly HostTotals[] Totals = new HostTotals[4];

    /// <summary>A hit made by one of the host's players on an enemy.</summary>
    internal static void Hit(EnemyAgent enemy, int kind, int slot, int limbType, bool lethal, bool behind, float taken, uint gear, float distanceMetres)
    {
        // The uint casts turn negative slots and kinds into large values, so only 0..3 pass.
        if (!Sending || (uint)slot > 3 || (uint)kind > 3) return;
        uint offset = Offset();
        // Damage is stored in tenths and distance in centimetres, each clamped to 0..100000; e.g.
        // 12.34 taken gives 123, 7.5 m gives 750.
        Out.Hit(new HostHit(
            enemy.GlobalID, kind, slot, Math.Clamp(limbType, 0, 2),
            lethal, behind,
            (uint)Math.Clamp((int)MathF.Round(taken * 10f), 0, 100000),
            gear,
            (uint)Math.Clamp((int)MathF.Round(distanceMetres * 100f), 0, 100000),
            offset));
        // A full batch is sent at once, so the next record starts a new batch.
        if (Out.Full) Flush();
    }

    internal static void Wake(EnemyAgent enemy, bool propagated, bool heard, int detection, int player, int action, int propagatorEntity)
    {
        if (!Sending) return;
        uint offset = Offset();
        // Detection outside 0..6 is stored as 7; player is clamped to 0..4 and action to 0..15.
        Out.Wake(new HostWake(
            enemy.GlobalID, propagated, heard,
            detection is >= 0 and < 7 ? detection : 7,
            Math.Clamp(player, 0, 4), Math.Clamp(action, 0, 15),
            EnemyRecorder.KeyOf(propagatorEntity, out ushort propagatorKey), propagatorKey,
            offset));
        if (Out.Full) Flush();
    }

    /// <summary>
    /// Damage taken by one of the host's players, with the player or enemy it came from.
    /// </summary>
    internal static void Hurt(int slot, int kind, float damage, int fromPlayer, ushort enemyKey)
    {
        // Only fromPlayer above 3 is refused, so negative values pass.
        if (!Sending || (uint)slot > 3 || (uint)kind > 6 || fromPlayer > 3) return;
        uint offset = Offset();
        Out.Hurt(new HostHurt(
            slot, kind, fromPlayer, enemyKey,
            (uint)Math.Clamp((int)MathF.Round(damage * 10f), 0, 1000000),
            offset));
        if (Out.Full) Flush();
    }

    /// <summary>
    /// One of the host's players supplied another.
    /// </summary>
    internal static void Supply(int giver, int receiver, int kind)
    {
        if (!Sending || (uint)giver > 3 || (uint)receiver > 3 || (uint)kind > 2) return;
        uint offset = Offset();
        Out.Supply(new HostSupply(giver, receiver, kind, offset));
        if (Out.Full) Flush();
    }

    /// <summary>
    /// One of the host's players used a resource pack.
    /// </summary>
    internal static void Pack(int slot)
    {
        if (!Sending || (uint)slot > 3) return;
        uint offset = Offset();
        Out.Pack(new HostPack(slot, offset));
        if (Out.Full) Flush();
    }

    /// <summary>
    /// Whether a light ray of one of the host's players hit.
    /// </summary>
    internal static void Ray(int slot, bool hit)
    {
        if (!Sending || (uint)slot > 3) return;
        uint offset = Offset();
        Out.Ray(new HostRay(slot, hit, offset));
        if (Out.Full) Flush();
    }

    private static void Send(byte[] packet) => _records!.Broadcast(packet);

    private static void Flush()
    {
        if (!Out.Empty) Send(Out.Seal());
    }

    /// <summary>
    /// Sends a snapshot when one is owed or due, and otherwise the pending batch once it is old enough.
    /// </summary>
    private static void HostTick(uint now)
    {
        // With recording off, the pending batch is dropped rather than sent.
        if (!Rec.On)
        {
            if (!Out.Empty) Out.Reset();
            return;
        }
        if (_resnap || now - _snapshotMs >= SnapshotEveryMs)
        {
            _resnap = false;
            _snapshotMs = now;
            // Pending records are sent before the snapshot, so a peer receives them in the order
            // they were made.
            Flush();
            PlayerRecorder.SnapshotTotals(Totals);
            Out.Snapshot(15, Totals);
            Send(Out.Seal());
        }
        else if (!Out.Empty && now - _openMs >= SendEveryMs)
        {
            Flush();
        }
    }

    /// <summary>
    /// A peer joining or leaving is owed a fresh snapshot. On a join the pending batch is dropped
    /// and an existing link to the host is closed in the record.
    /// </summary>
    private static void WorldChanged(NetWorld world)
    {
        NetWorldReason why = world.Reason;
        // A leaving peer only owes a snapshot; the batch and link are reset on a join alone.
        if (why is NetWorldReason.NewPeerJoined or NetWorldReason.PeerLeft)
        {
            _resnap = true;
            if (why == NetWorldReason.PeerLeft) return;
            Out.Reset();
            if (_linked && Rec.On)
            {
                // A peer that was linked records the link as closed.
                HostLink.WriteLink(Rec.Begin(), false, 0, default);
                Rec.Emit(EventKind.HostLink);
            }
            _linked = false;
        }
    }

    /// <summary>
    /// Called every frame; only the host sends.
    /// </summary>
    internal static void Tick()
    {
        var net = _net;
        if (net is { IsHost: true }) HostTick(Clock);
    }

    private static bool _resnap;
    private static bool _linked;
    private static uint _snapshotMs;

    /// <summary>
    /// A new recording has started: the pending batch is dropped and a snapshot is owed.
    /// </summary>
    internal static void RecordingStarted()
    {
        Out.Reset();
        _resnap = true;
        // With _resnap set, the first tick after a start sends a snapshot regardless of the clock.
        _snapshotMs = 0;
        _linked = false;
    }

    private static void OnData(ulong sender, byte[] data)
    {
        var net = _net;
        // Only data from the host is taken, and only while this side is recording.
        if (net is null || !net.FromHost(sender) || !Rec.On) return;
        try
        {
            // A packet that does not read back is dropped from the network and logged once; an
            // exception fails the recording instead.
            if (!HostLink.Read(data, Sink))
            {
                Net.Drop("replay-sync-malformed");
                Plugin.Logger.ErrorOnce("A malformed host record packet was dropped.");
            }
        }
        catch (Exception exception) { Rec.Fail("host-sync", exception); }
    }

    private sealed class Receiver : HostLink.IRecords
    {
        public void OnHit(in HostHit hit)
        {
            int entity = EnemyRecorder.EntityOfGlobal(hit.Key);
            // A hit on an enemy this side does not know is not written.
            if (entity < 0) return;
            HostLink.WriteHit(Rec.Begin(), entity, in hit);
            Rec.Emit(EventKind.HostHit);
        }

        public void OnWake(in HostWake wake)
        {
            int entity = EnemyRecorder.EntityOfGlobal(wake.Key);
            if (entity < 0) return;
            HostLink.WriteWake(Rec.Begin(), entity, wake.HasPropagator ? EnemyRecorder.EntityOfGlobal(wake.PropagatorKey) : -1, in wake);
            Rec.Emit(EventKind.HostWake);
        }

        public void OnSnapshot(int mask, ReadOnlySpan<HostTotals> totals)
        {
            // Marks the link as open, so a later join writes it as closed.
            _linked = true;
            HostLink.WriteLink(Rec.Begin(), true, mask, totals);
            Rec.Emit(EventKind.HostLink);
        }

        public void OnHurt(in HostHurt hurt)
        {
            // An enemy key of 0 means no enemy and is written as entity -1.
            int entity = hurt.EnemyKey == 0 ? -1 : EnemyRecorder.EntityOfGlobal(hurt.EnemyKey);
            HostLink.WriteHurt(Rec.Begin(), in hurt, entity);
            Rec.Emit(EventKind.HostHurt);
        }

        public void OnSupply(in HostSupply supply)
        {
            HostLink.WriteSupply(Rec.Begin(), in supply);
            Rec.Emit(EventKind.HostSupply);
        }

        public void OnPack(in HostPack pack)
        {
            HostLink.WritePack(Rec.Begin(), in pack);
            Rec.Emit(EventKind.HostPack);
        }

        public void OnRay(in HostRay ray)
        {
            HostLink.WriteRay(Rec.Begin(), in ray);
            Rec.Emit(EventKind.HostRay);
        }
    }

    private static readonly Receiver Sink = new();
}
