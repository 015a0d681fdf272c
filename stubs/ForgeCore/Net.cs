// Replacement for the plug-in maker's ForgeCore library, written from the plug-in's calls.
// Mod networking between the processes of one game on this machine, through a shared folder:
// each process appends length-prefixed packets to its own file "<id>.pkt" in the folder and reads the other
// processes' files from where it left off. Net.Configure(folder, isHost[, id]) turns it on (or the environment:
// FORGECORE_NET_DIR, FORGECORE_NET_HOST=1, FORGECORE_NET_ID, read on the first Net.Open). Use a fresh folder per
// game. Packets are read and handed to the handlers on the main thread, in a Frame update callback.
// Packet: uint32 body length, then body = kind (byte), sender id (uint64), sender is host (byte), and by kind:
//   Hello / Bye: nothing; Channel: channel name, content tag; Data: channel name, content tag, bytes name,
//   version (int32), payload (the rest). Strings are uint16 length + UTF-8.
using System.Buffers.Binary;
using System.Text;

namespace ForgeCore;

public enum NetDelivery { Reliable, Unreliable }

public enum NetWorldReason { Joined, Left, NewPeerJoined, PeerLeft }

public sealed class NetWorld
{
    public NetWorldReason Reason { get; }
    public ulong Peer { get; }
    public NetWorld(NetWorldReason reason, ulong peer) { Reason = reason; Peer = peer; }
}

public static class Net
{
    const byte Hello = 1, Bye = 2, ChannelKind = 3, Data = 4;

    sealed class Peer
    {
        public required string Path;
        public FileStream? Stream;
        public long Offset;
        public ulong Id;
        public bool IsHost, Present, Gone;
        public readonly Dictionary<string, string> Channels = new();
        public readonly HashSet<string> Synced = new();
    }

    static readonly Dictionary<string, NetChannel> Channels = new();
    static readonly Dictionary<string, Peer> Files = new(StringComparer.Ordinal);
    static readonly Dictionary<string, int> DropCounts = new();
    static readonly object WriteGate = new();
    static FileStream? _out;
    static string? _folder;
    static bool _pumping;

    public static event Action<NetWorld>? WorldChanged;

    public static string? Folder => _folder;
    public static ulong LocalId { get; private set; } = (ulong)Random.Shared.NextInt64(1, long.MaxValue);
    public static bool IsHost => Session.IsHost;
    // The host's id once known (this process's own id when it is the host).
    public static ulong HostId { get; private set; }
    public static IReadOnlyDictionary<string, int> Drops => DropCounts;

    // Joins the game whose processes share this folder, as its host or as a peer.
    public static void Configure(string folder, bool isHost, ulong id = 0)
    {
        if (_folder != null) Shutdown();
        Directory.CreateDirectory(folder);
        _folder = Path.GetFullPath(folder);
        if (id != 0) LocalId = id;
        Session.IsHost = isHost;
        HostId = isHost ? LocalId : 0;
        if (isHost) GameEvents.SetMaster(LocalId);
        // What is already there is state only: packets sent before this process joined are not handed out.
        Scan(history: true);
        _out = new FileStream(Path.Combine(_folder, LocalId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".pkt"),
            FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        Send(Hello, null);
        foreach (var channel in Channels.Values) Announce(channel);
        if (!_pumping)
        {
            _pumping = true;
            Frame.OnUpdate("ForgeCore.Net", Pump);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Shutdown();
        }
        WorldChanged?.Invoke(new NetWorld(NetWorldReason.Joined, LocalId));
    }

    // Leaves the game: says goodbye to the others and closes the files.
    public static void Shutdown()
    {
        if (_folder == null) return;
        try { Send(Bye, null); } catch (IOException) { }
        lock (WriteGate) { _out?.Dispose(); _out = null; }
        foreach (var peer in Files.Values) peer.Stream?.Dispose();
        Files.Clear();
        _folder = null;
        WorldChanged?.Invoke(new NetWorld(NetWorldReason.Left, LocalId));
    }

    public static NetChannel Open(string name)
    {
        if (_folder == null && Environment.GetEnvironmentVariable("FORGECORE_NET_DIR") is { Length: > 0 } dir)
        {
            string host = Environment.GetEnvironmentVariable("FORGECORE_NET_HOST") ?? "";
            ulong.TryParse(Environment.GetEnvironmentVariable("FORGECORE_NET_ID"), out ulong id);
            Configure(dir, host is "1" or "true" or "True", id);
        }
        if (!Channels.TryGetValue(name, out var channel))
        {
            Channels[name] = channel = new NetChannel(name);
            Announce(channel);
        }
        return channel;
    }

    // Notes a packet dropped for this reason (the handler found it malformed).
    public static void Drop(string reason)
    {
        lock (DropCounts)
        {
            DropCounts.TryGetValue(reason, out int n);
            DropCounts[reason] = n + 1;
            if (n == 0) Log.For("ForgeCore.Net").Warning("A packet was dropped: " + reason);
        }
    }

    internal static void Announce(NetChannel channel)
    {
        if (_folder == null) return;
        Send(ChannelKind, w => { w.Text(channel.Name); w.Text(channel.Content); });
    }

    internal static void Broadcast(NetChannel channel, NetBytes bytes, byte[] payload)
    {
        if (_folder == null) return;
        Send(Data, w =>
        {
            w.Text(channel.Name); w.Text(channel.Content); w.Text(bytes.Name); w.Int(bytes.Version);
            w.Raw(payload);
        });
    }

    internal static bool AnyPeer(NetChannel channel)
    {
        foreach (var peer in Files.Values)
            if (Matches(peer, channel)) return true;
        return false;
    }

    static bool Matches(Peer peer, NetChannel channel)
        => peer.Present && !peer.Gone && peer.Channels.TryGetValue(channel.Name, out var content) && content == channel.Content;

    sealed class Writer
    {
        public readonly MemoryStream Body = new();
        public void Text(string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s);
            Span<byte> n = stackalloc byte[2];
            BinaryPrimitives.WriteUInt16LittleEndian(n, (ushort)b.Length);
            Body.Write(n); Body.Write(b);
        }
        public void Int(int v) { Span<byte> n = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(n, v); Body.Write(n); }
        public void Raw(byte[] b) => Body.Write(b);
    }

    static void Send(byte kind, Action<Writer>? fill)
    {
        var w = new Writer();
        Span<byte> head = stackalloc byte[14];
        head[4] = kind;
        BinaryPrimitives.WriteUInt64LittleEndian(head[5..], LocalId);
        head[13] = (byte)(Session.IsHost ? 1 : 0);
        w.Body.Write(head);
        fill?.Invoke(w);
        byte[] packet = w.Body.ToArray();
        BinaryPrimitives.WriteUInt32LittleEndian(packet, (uint)(packet.Length - 4));
        lock (WriteGate)
        {
            if (_out == null) return;
            _out.Write(packet);
            _out.Flush();
        }
    }

    // Reads what the other processes appended since the last call; runs each frame.
    public static void Pump()
    {
        if (_folder == null) return;
        Scan(history: false);
    }

    static void Scan(bool history)
    {
        string[] paths;
        try { paths = Directory.GetFiles(_folder!, "*.pkt"); }
        catch (IOException) { return; }
        Array.Sort(paths, StringComparer.Ordinal);
        string own = LocalId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".pkt";
        foreach (var path in paths)
        {
            if (Path.GetFileName(path) == own) continue;
            if (!Files.TryGetValue(path, out var peer)) Files[path] = peer = new Peer { Path = path };
            try
            {
                // A process that left and came back with the same id starts its file anew.
                if (new FileInfo(path).Length < peer.Offset) Restart(peer);
                if (peer.Gone) continue;
                peer.Stream ??= new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                ReadNew(peer, history);
            }
            catch (IOException) { }
        }
        if (!history) CheckSynced();
    }

    static void Restart(Peer peer)
    {
        peer.Stream?.Dispose();
        peer.Stream = null;
        peer.Offset = 0;
        peer.Gone = peer.Present = false;
        peer.Channels.Clear();
        peer.Synced.Clear();
    }

    static void ReadNew(Peer peer, bool history)
    {
        var stream = peer.Stream!;
        long length = stream.Length;
        if (length <= peer.Offset) return;
        stream.Position = peer.Offset;
        byte[] data = new byte[length - peer.Offset];
        int got = 0;
        while (got < data.Length)
        {
            int n = stream.Read(data, got, data.Length - got);
            if (n <= 0) break;
            got += n;
        }
        int at = 0;
        while (at + 4 <= got)
        {
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at));
            if (size < 10 || at + 4 + (long)size > got) break;
            Handle(peer, data.AsSpan(at + 4, (int)size), history);
            at += 4 + (int)size;
            if (peer.Gone) break;
        }
        peer.Offset += at;
    }

    static void Handle(Peer peer, ReadOnlySpan<byte> body, bool history)
    {
        byte kind = body[0];
        peer.Id = BinaryPrimitives.ReadUInt64LittleEndian(body[1..]);
        peer.IsHost = body[9] != 0;
        if (peer.IsHost && HostId != peer.Id && !Session.IsHost)
        {
            HostId = peer.Id;
            GameEvents.SetMaster(peer.Id);
        }
        int at = 10;
        switch (kind)
        {
            case Hello:
                peer.Present = true;
                if (!history) WorldChanged?.Invoke(new NetWorld(NetWorldReason.NewPeerJoined, peer.Id));
                break;
            case Bye:
                peer.Gone = true;
                peer.Present = false;
                peer.Stream?.Dispose();
                peer.Stream = null;
                if (peer.Id == HostId && !Session.IsHost) HostId = 0;
                if (!history) WorldChanged?.Invoke(new NetWorld(NetWorldReason.PeerLeft, peer.Id));
                break;
            case ChannelKind:
                if (TryText(body, ref at, out var name) && TryText(body, ref at, out var content)) peer.Channels[name] = content;
                break;
            case Data:
                if (history) break;
                if (!TryText(body, ref at, out var channelName) || !TryText(body, ref at, out var tag)
                    || !TryText(body, ref at, out var bytesName) || at + 4 > body.Length) { Drop("net-malformed"); break; }
                int version = BinaryPrimitives.ReadInt32LittleEndian(body[at..]);
                at += 4;
                if (!Channels.TryGetValue(channelName, out var channel) || channel.Content != tag) break;
                if (!channel.Handlers.TryGetValue(bytesName, out var bytes) || bytes.Version != version) break;
                if (body.Length - at > bytes.Max) { Drop("net-oversize"); break; }
                byte[] payload = body[at..].ToArray();
                try { bytes.Handler(peer.Id, payload); }
                catch (Exception e) { Log.For("ForgeCore.Net").Error($"The {channelName}/{bytesName} handler threw: {e}"); }
                break;
        }
    }

    static bool TryText(ReadOnlySpan<byte> body, ref int at, out string text)
    {
        text = "";
        if (at + 2 > body.Length) return false;
        int n = BinaryPrimitives.ReadUInt16LittleEndian(body[at..]);
        if (at + 2 + n > body.Length) return false;
        text = Encoding.UTF8.GetString(body.Slice(at + 2, n));
        at += 2 + n;
        return true;
    }

    // A peer whose channel now matches ours (same name and content tag) has synced.
    static void CheckSynced()
    {
        foreach (var peer in Files.Values)
            foreach (var channel in Channels.Values)
            {
                bool match = Matches(peer, channel);
                if (match && peer.Synced.Add(channel.Name)) channel.RaiseSynced(peer.Id);
                else if (!match) peer.Synced.Remove(channel.Name);
            }
    }
}

public sealed class NetChannel
{
    string _content = "";
    internal readonly Dictionary<string, NetBytes> Handlers = new();

    public string Name { get; }

    // The compatibility tag: only peers with the same tag on this channel exchange data.
    public string Content
    {
        get => _content;
        set
        {
            if (_content == value) return;
            _content = value ?? "";
            Net.Announce(this);
        }
    }

    public event Action<ulong>? PeerSynced;

    public bool IsHost => Net.IsHost;
    public bool AnyPeer => Net.AnyPeer(this);

    internal NetChannel(string name) { Name = name; }

    public bool FromHost(ulong sender) => sender != 0 && sender == Net.HostId;

    // A named message kind on this channel; handler gets (sender id, bytes) on the main thread.
    public NetBytes Bytes(string name, int version, Action<ulong, byte[]> handler, NetDelivery delivery, int max)
    {
        var bytes = new NetBytes(this, name, version, handler, delivery, max);
        Handlers[name] = bytes;
        return bytes;
    }

    internal void RaiseSynced(ulong peer) => PeerSynced?.Invoke(peer);
}

public sealed class NetBytes
{
    readonly NetChannel _channel;

    public string Name { get; }
    public int Version { get; }
    public NetDelivery Delivery { get; }
    public int Max { get; }
    internal Action<ulong, byte[]> Handler { get; }

    internal NetBytes(NetChannel channel, string name, int version, Action<ulong, byte[]> handler, NetDelivery delivery, int max)
    {
        _channel = channel;
        Name = name;
        Version = version;
        Handler = handler;
        Delivery = delivery;
        Max = max;
    }

    // Sends the bytes to every process of the game (none when networking is off).
    public void Broadcast(byte[] data)
    {
        if (data.Length > Max) throw new ArgumentException($"A {Name} message is {data.Length} bytes, more than {Max}.", nameof(data));
        Net.Broadcast(_channel, this, data);
    }
}
