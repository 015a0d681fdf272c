namespace ForgeReplay;

using System.Runtime.InteropServices;
using ForgeCore;

/// Plays a recording forward from any point, keeping the world state as it stands
/// at the position reached.
internal sealed class Timeline
{
    private readonly ChunkReader _reader;

    private readonly Func<ChunkInfo, byte[]> _read;

    private readonly List<int> _data = new();

    private readonly SampleDecoder _decoder = new();

    private int _next;

    private List<Record>? _records;

    private int _cursor;

    /// <summary>
    /// Entries are added only as _scanned grows, so the list is in chunk order. Seek's early break
    /// depends on that order.
    /// </summary>
    private readonly List<(int Chunk, Record Record)> _lasting = new();

    /// <summary>
    /// The number of data chunks, counted from the first, whose lasting events are already in
    /// _lasting. It never goes down.
    /// </summary>
    private int _scanned;

    /// How many decoded chunks are held for reuse, least recently used going first.
    private const int CachedBlocks = 20;

    private readonly Dictionary<int, List<Record>> _blocks = new();

    private readonly List<int> _recent = new();

    private readonly Stack<List<Record>> _spare = new();

    /// <summary>
    /// The chunk the decoder last decoded. Its carried state is valid for the chunk right after
    /// this one.
    /// </summary>
    private int _decodedTo = -1;

    /// How far ahead the next sample of a body is looked for.
    internal const uint MaxStepMs = 250;

    internal WorldState State { get; } = new();

    /// The data id of the enemy the last death removed, zero if it was not known.
    internal ulong GoneData { get; private set; }

    internal uint DurationMs { get; }

    internal uint PositionMs { get; private set; }

    internal Timeline(ChunkReader reader, Func<ChunkInfo, byte[]>? read = null)
    {
        _reader = reader;
        _read = read ?? reader.Read;
        for (int i = 0; i < reader.Chunks.Count; i++)
        {
            var chunk = reader.Chunks[i];
            // Only Data and Final chunks are played. _data holds their indices into reader.Chunks.
            if (chunk.Type is not (ChunkType.Data or ChunkType.Final))
                continue;
            _data.Add(i);
            DurationMs = Math.Max(DurationMs, chunk.EndMs);
        }
        Seek(0);
    }

    /// Events whose latest payload per subject is that object's standing state.
    internal static bool IsStateEvent(ushort kind) => kind is EventKind.Door or EventKind.Scan or EventKind.Puzzle or EventKind.Generator or EventKind.ItemState or EventKind.Sentry or EventKind.Mine or EventKind.ResourceBox or EventKind.Reactor or EventKind.Environment or EventKind.WeaponSound or EventKind.Objective or EventKind.Disinfection or EventKind.Music or EventKind.Foam;

    /// Rebuild the world as of a point in the timeline.
    internal void Seek(uint timeMs)
    {
        timeMs = Math.Min(timeMs, DurationMs);

        // The latest Final chunk that starts no later than timeMs, or the first data chunk if none
        // does. The scan stops at the first later chunk, so chunks are taken to be in start order.
        int last = 0;
        for (int i = 0; i < _data.Count; i++)
        {
            var chunk = _reader.Chunks[_data[i]];
            if (chunk.StartMs > timeMs) break;
            if (chunk.Type == ChunkType.Final)
                last = i;
        }

        State.Clear();

        // Chunks before the snapshot that were never scanned are read once, only for their lasting
        // events.
        while (_scanned < last)
        {
            var chunk = _reader.Chunks[_data[_scanned]];
            byte[] payload = _read(chunk);
            SampleDecoder.Events(payload, payload.Length, chunk.StartMs,
                record => { if (Lasting(record.EventType)) _lasting.Add((_scanned, record)); });
            _scanned++;
        }

        // The lasting events from before the chunk played from are applied again.
        foreach (var (at, record) in _lasting)
        {
            // Lasting events from the snapshot chunk onward are applied again when those chunks
            // are played, so they are skipped here.
            if (at >= last) break;
            // These are replayed without being reported.
            Apply(record, null);
        }

        _next = last;
        _records = null;
        _cursor = 0;
        // With no data chunks, _data[last] would not exist, so the position is zero.
        PositionMs = _data.Count == 0 ? 0 : _reader.Chunks[_data[last]].StartMs;
        // The records between the snapshot and the target are applied, but no events are reported.
        Advance(timeMs, null);
    }

    private static void Keep(Dictionary<StateKey, byte[]> table, StateKey id, byte[] payload)
    {
        if (EventKind.Ends(id.Kind, payload))
            table.Remove(id);
        else
            table[id] = payload;
    }

    /// Events whose effect outlasts the chunk they are in, so every seek has to
    /// apply them again.
    private static bool Lasting(ushort kind) => kind is EventKind.EnemyDied or EventKind.EnemyLimbGone or EventKind.ItemSpawned;

    /// Takes over another timeline's lasting events if it has scanned further.
    internal void AdoptLasting(Timeline read)
    {
        // The list is replaced whole, so it stays in chunk order with its count in _scanned.
        if (read._scanned <= _scanned) return;
        _lasting.Clear();
        _lasting.AddRange(read._lasting);
        _scanned = read._scanned;
    }

    /// How many chunks are decoded and held at this moment, which is memory held.
    internal int CachedCount => _blocks.Count;

    private List<Record> Decode(int index)
    {
        if (_blocks.TryGetValue(index, out var held))
        {
            Touch(index);
            return held;
        }

        // A chunk which is not a full one is decoded against those before it, back to
        // the last full one, unless the decoder has just decoded the one before it.
        if (_reader.Chunks[_data[index]].Type != ChunkType.Final && _decodedTo != index - 1)
        {
            // This walks back to the nearest full chunk, or to the first chunk.
            int start = Math.Max(index - 1, 0);
            while (start > 0 && _reader.Chunks[_data[start]].Type != ChunkType.Final) start--;
            for (int back = start; back < index; back++)
            {
                var records = DecodeBlock(back);
                // Blocks already held are still decoded, to bring the decoder's state up to date.
                // The new copy is then only recycled.
                if (_blocks.ContainsKey(back)) Recycle(records); else Store(back, records);
            }
        }

        var decoded = DecodeBlock(index);
        Store(index, decoded);
        return decoded;
    }

    private List<Record> DecodeBlock(int index)
    {
        var chunk = _reader.Chunks[_data[index]];
        var records = _spare.Count > 0 ? _spare.Pop() : new List<Record>();
        byte[] payload = _read(chunk);
        _decoder.Decode(payload, payload.Length, chunk.StartMs, chunk.Type == ChunkType.Final, records.Add);
        _decodedTo = index;
        return records;
    }

    private void Touch(int index)
    {
        _recent.Remove(index);
        _recent.Add(index);
    }

    private void Store(int index, List<Record> records)
    {
        _blocks[index] = records;
        _recent.Add(index);
        // The block being played and the one just stored are never dropped.
        int from = 0;
        // The last entry in _recent is the block just stored, so the loop stops before it. The
        // count can stay above CachedBlocks when the only older block is the one playing.
        while (_blocks.Count > CachedBlocks && from < _recent.Count - 1)
        {
            var held = _blocks[_recent[from]];
            // Advance is still reading the playing block, so recycling it would clear records
            // under it.
            if (ReferenceEquals(held, _records)) { from++; continue; }
            _blocks.Remove(_recent[from]);
            _recent.RemoveAt(from);
            Recycle(held);
        }
    }

    private void Recycle(List<Record> records)
    {
        records.Clear();
        _spare.Push(records);
    }

    /// Collects the lasting events of a chunk the first time it is reached in order.
    private void Note(int index, List<Record> records)
    {
        // Only the next chunk in order adds events. A chunk played again after a seek adds no
        // duplicates.
        if (index != _scanned) return;
        foreach (var record in records)
            if (record.Kind == RecordKind.Event && Lasting(record.EventType))
                _lasting.Add((index, record));
        _scanned++;
    }

    internal void Advance(uint timeMs, Action<Record>? onEvent, Action<Record>? onSample = null)
    {
        timeMs = Math.Min(timeMs, DurationMs);

        while (true)
        {
            if (_records != null && _cursor < _records.Count)
            {
                var record = _records[_cursor];
                if (record.TimeMs > timeMs) break;
                _cursor++;
                Apply(record, onEvent);
                if (record.Kind == RecordKind.Sample)
                {
                    // This comes after Apply and after _cursor has moved on. Scan compares against
                    // the pose's new TimeMs and starts past this sample.
                    FindNext(record);
                    onSample?.Invoke(record);
                }
                continue;
            }

            if (_next >= _data.Count) break;
            // After a seek nothing is loaded, so the snapshot chunk is loaded whatever its start.
            // Otherwise a chunk starting after timeMs waits.
            if (_reader.Chunks[_data[_next]].StartMs > timeMs && _records != null) break;

            var records = Decode(_next);
            Note(_next, records);
            _records = records;
            _cursor = 0;
            _next++;
        }

        // Advance never moves the position back. Only Seek lowers it.
        PositionMs = Math.Max(PositionMs, timeMs);
    }

    /// Finds the body's next sample, so Place can put it between the two.
    private void FindNext(in Record sample)
    {
        if ((uint)sample.Entity >= WorldState.MaxEntities) return;
        ref var pose = ref State.Poses[sample.Entity];
        // This is cleared first, so a body with no next sample found is shown still at this
        // sample.
        pose.HasNext = false;

        // Looked for no further than MaxStepMs ahead, and no further than the next chunk.
        uint until = sample.TimeMs + MaxStepMs;
        // Scan returns false only on running off the end of the block. A record past the window, a
        // sample or a death ends the search.
        if (Scan(_records!, _cursor, sample.Entity, until, ref pose))
            return;

        if (_next >= _data.Count || _reader.Chunks[_data[_next]].StartMs > until)
            return;

        // Decoding the next chunk here also caches it before play reaches it.
        Scan(Decode(_next), 0, sample.Entity, until, ref pose);
    }

    private static bool Scan(List<Record> records, int from, int entity, uint until, ref Pose pose)
    {
        var span = CollectionsMarshal.AsSpan(records);
        for (int i = from; i < span.Length; i++)
        {
            ref readonly var next = ref span[i];
            if (next.TimeMs > until)
                return true;
            if (next.Kind == RecordKind.Sample)
            {
                if (next.Entity != entity) continue;
                (pose.NextMs, pose.NextX, pose.NextY, pose.NextZ, pose.NextQx, pose.NextQy, pose.NextQz, pose.NextQw)
                    = (next.TimeMs, next.X, next.Y, next.Z, next.Qx, next.Qy, next.Qz, next.Qw);
                // Set only for a later sample, so Place never divides by a zero span.
                pose.HasNext = next.TimeMs > pose.TimeMs;
                return true;
            }
            if (next.EventType != EventKind.EnemyDied) continue;
            // A body which dies before its next sample has none to move toward.
            if ((int)PayloadReader.Over(next.Payload).U() == entity)
                return true;
        }
        return false;
    }

    private void Apply(Record r, Action<Record>? onEvent)
    {
        if (r.Kind == RecordKind.Sample)
        {
            if ((uint)r.Entity >= WorldState.MaxEntities) return;
            ref var pose = ref State.Poses[r.Entity];
            pose.TimeMs = r.TimeMs;
            pose.X = r.X; pose.Y = r.Y; pose.Z = r.Z;
            pose.Qx = r.Qx; pose.Qy = r.Qy; pose.Qz = r.Qz; pose.Qw = r.Qw;
            pose.State = r.State;
            pose.Present = true;
            return;
        }

        byte[] payload = r.Payload;

        switch (r.EventType)
        {
            // Kept under the pose track the payload names.
            case EventKind.PoseLinePoint:
                var piece = ShownCodec.ReadPoseIdentity(PayloadReader.Over(payload));
                Keep(State.Extras, piece.State, payload);
                onEvent?.Invoke(r);
                return;
            case EventKind.EnemySpawned:
            {
                var reader = PayloadReader.Over(payload);
                int agent = (int)reader.U();
                ulong dataId = reader.U(), dimension = reader.U();
                // The position is read only to move past it.
                reader.Pos();
                bool fresh = !State.Enemies.ContainsKey(agent);
                // The last value is stored in tenths. For example, 125 becomes 12.5.
                State.Enemies[agent] = (dataId, dimension, reader.U() / 10f);
                // A spawn of an enemy already known is not reported again.
                if (fresh)
                    onEvent?.Invoke(r);
                return;
            }
            case EventKind.EnemyDied:
            {
                int agent = (int)PayloadReader.Over(payload).U();
                // When the agent is unknown, this is zero.
                GoneData = State.Enemies.TryGetValue(agent, out var held) ? held.Item1 : 0;
                // Reported while the enemy is still listed.
                onEvent?.Invoke(r);
                State.Enemies.Remove(agent);
                // What was held for the enemy goes with it.
                State.Extras.Remove((EventKind.SentryState, (ulong)agent));
                State.Extras.Remove((EventKind.MineDeckState, (ulong)agent));
                State.Extras.Remove((EventKind.BulkheadTurretState, (ulong)agent));
                if ((uint)agent < WorldState.MaxEntities)
                {
                    State.Poses[agent] = default;
                    State.EnemyLocomotion[agent] = 0;
                    State.LimbsGone[agent] = 0;
                }
                return;
            }
            case EventKind.EnemyLimbGone:
            {
                var reader = PayloadReader.Over(payload);
                int agent = (int)reader.U();
                if ((uint)agent < WorldState.MaxEntities)
                    State.LimbsGone[agent] |= WorldState.LimbBit(reader.U());
                onEvent?.Invoke(r);
                return;
            }
            case EventKind.ItemSpawned:
            {
                var reader = PayloadReader.Over(payload);
                uint item = (uint)reader.U();
                var (x, y, z) = reader.Pos();
                uint mode = (uint)reader.U();
                ulong key = reader.U();
                State.ItemSpawns.Add(new ItemSpawned(r.TimeMs, item, x, y, z, mode, key, reader.U() == 1));
                onEvent?.Invoke(r);
                return;
            }
            case EventKind.EnemyStateChange:
            {
                var reader = PayloadReader.Over(payload);
                int agent = (int)reader.U();
                if ((uint)agent < WorldState.MaxEntities)
                    State.EnemyLocomotion[agent] = (byte)reader.U();
                onEvent?.Invoke(r);
                return;
            }
            case EventKind.HitEffect:
                // The & 3 maps any slot into the four-player arrays. For example, 5 becomes 1.
                State.PlayerStatus[(int)PayloadReader.Over(payload).U() & 3] = payload;
                onEvent?.Invoke(r);
                return;
            case EventKind.PlayerGear:
            {
                // The latest kit of each slot stands until another arrives.
                var reader = PayloadReader.Over(payload);
                int slot = (int)reader.U() & 3;
                State.PlayerKits[slot] = PlayerKit.Read(reader);
                onEvent?.Invoke(r);
                return;
            }
            // The movement input, crouch and aim pitch of a player.
            case EventKind.PlayerMotion:
            {
                var reader = PayloadReader.Over(payload);
                int slot = (int)reader.U() & 3;
                // The values are in steps of MotionStep. For example, 20 becomes 1.0.
                State.PlayerForward[slot] = reader.S() * WorldState.MotionStep;
                State.PlayerRight[slot] = reader.S() * WorldState.MotionStep;
                State.PlayerCrouch[slot] = reader.U() * WorldState.MotionStep;
                State.PlayerAimPitch[slot] = reader.S() * WorldState.MotionStep;
                // Motion is neither kept in a table nor reported.
                return;
            }
            // A player who leaves for any reason but completion no longer occupies
            // the slot; the event is then kept and reported like any other.
            case EventKind.PlayerOffline:
            {
                var reader = PayloadReader.Over(payload);
                int slot = (int)reader.U();
                if ((uint)slot <= 3 && reader.U() != (ulong)PlayerOfflineReason.Completed)
                {
                    State.Poses[slot] = default;
                    State.PlayerForward[slot] = 0;
                    State.PlayerRight[slot] = 0;
                }
                // Unlike the cases above, this falls through, so the event is kept and reported
                // below.
                break;
            }
        }

        // Each entry is keyed by the event kind and the payload's first value. A later payload
        // replaces an earlier one.
        if (IsStateEvent(r.EventType))
            Keep(State.Objects, (r.EventType, PayloadReader.Over(payload).U()), payload);
        else if (EventKind.IsExtraState(r.EventType))
            Keep(State.Extras, (r.EventType, PayloadReader.Over(payload).U()), payload);
        onEvent?.Invoke(r);
    }
}
