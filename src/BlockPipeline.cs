using ForgeCore;

namespace ForgeReplay;

// Hands a finished block to a thread that writes it, so a disk hitch never stalls
// the frame. A fixed set of buffers cycles: the block being filled, the ones being
// written, a few idle ones waiting to be filled.
//
// When the writer can't keep up, the block stays open; once its buffer is full,
// samples are dropped and the shortfall is reported once. It never grows
// without bound.
internal sealed class BlockPipeline
{
    const ushort BlockDelta = 1, BlockKeyframe = 2, BlockFooter = 3;

    readonly ChunkWriter _writer;
    readonly Action<string> _error;
    readonly SampleEncoder _encoder = new();
    readonly Stack<byte[]> _free = new();
    readonly Queue<Job> _queue = new();
    readonly object _gate = new();
    readonly uint _blockMs, _keyframeMs;
    readonly Action<BlockPipeline, uint> _fullState;
    readonly Thread _thread;

    byte[] _current;
    uint _blockStart, _lastKeyframe;
    bool _currentIsKeyframe, _keyframeNext, _finishing;
    /// <summary>
    /// The writer thread sets this and the game thread reads it without the lock.
    /// </summary>
    volatile bool _failed;
    int _lostSamples, _lostEvents, _buffers, _maxQueue;

    // `fullState` snapshots every body into an open block, so it can be replayed
    // without reading what came before it.
    internal BlockPipeline(ChunkWriter writer, Action<string> error, Action<BlockPipeline, uint> fullState,
        uint startMs, int buffers = 4, int bufferBytes = 512 * 1024, uint blockMs = 2000, uint keyframeMs = 30_000)
    {
        _writer = writer;
        _error = error;
        _fullState = fullState;
        _blockMs = blockMs;
        _keyframeMs = keyframeMs;
        _buffers = buffers;
        // This starts at 1 because one buffer is _current. The free stack holds buffers - 1 once
        // every block is written.
        for (int i = 1; i < buffers; i++) _free.Push(new byte[bufferBytes]);
        _current = new byte[bufferBytes];

        // A background thread does not keep the process alive if Finish is never called.
        _thread = new Thread(Run) { IsBackground = true, Name = "ForgeReplay writer" };
        _thread.Start();
        // The first block is always a keyframe, and fullState runs here, before the constructor
        // returns.
        BeginBlock(startMs, keyframe: true);
    }

    internal bool Failed => _failed;
    internal int LostSamples => _lostSamples;
    internal int LostEvents => _lostEvents;
    internal int MaxQueue { get { lock (_gate) return _maxQueue; } }

    internal bool Sample(uint timeMs, int entity, float x, float y, float z,
        float qx, float qy, float qz, float qw, byte state)
    {
        if (Failed) return false;
        if (_encoder.Sample(timeMs, entity, x, y, z, qx, qy, qz, qw, state)) return true;
        // The post-increment means only the first drop is reported.
        if (_lostSamples++ == 0) _error("The block buffer is full; samples are being dropped until the writer catches up.");
        return false;
    }

    internal bool Event(uint timeMs, ushort type, ReadOnlySpan<byte> payload)
    {
        if (Failed) return false;
        if (_encoder.Event(timeMs, type, payload)) return true;
        if (_lostEvents++ == 0) _error("The block buffer is full; an event was lost.");
        return false;
    }

    // Lets the encoder forget an entity.
    internal void Forget(int entity) => _encoder.Forget(entity);

    // Blocks until everything queued is written.
    internal void WaitForWriter()
    {
        lock (_gate)
        {
            // A free count back at buffers - 1 means every written buffer has returned. The 50 ms
            // timeout rechecks _failed, which Fail sets without pulsing.
            while (!_failed && (_queue.Count > 0 || _free.Count < _buffers - 1))
                Monitor.Wait(_gate, 50);
        }
    }

    internal void KeyframeNext() => _keyframeNext = true;

    // Closes the block once it's old enough. Does nothing, so nothing stalls, if no
    // buffer is free yet.
    internal void Tick(uint nowMs)
    {
        if (Failed || (!_keyframeNext && nowMs - _blockStart < _blockMs)) return;

        byte[]? spare = null;
        lock (_gate) if (_free.Count > 0) spare = _free.Pop();
        // With no spare, the block stays open and a pending keyframe request waits for a later
        // Tick.
        if (spare == null) return;

        (byte[] filled, _current) = (_current, spare);
        // Close must run before BeginBlock, because it reads the length and start time of the
        // block being closed.
        Close(filled, nowMs);
        // A keyframe comes when one was asked for, or 30 s after the last one with the default
        // keyframeMs.
        BeginBlock(nowMs, keyframe: _keyframeNext || nowMs - _lastKeyframe >= _keyframeMs);
        _keyframeNext = false;
    }

    internal void Finish(uint nowMs, byte[]? footer = null)
    {
        if (!Failed) Close(_current, nowMs);
        lock (_gate) { _finishing = true; Monitor.PulseAll(_gate); }
        // Run returns only once the queue is empty, so Join waits for every block and the footer
        // lands after them.
        _thread.Join();
        if (!Failed)
        {
            try
            {
                // The footer goes in after the last block, before the file is sealed.
                if (footer != null) _writer.Append(BlockFooter, nowMs, nowMs, footer);
                _writer.Finish();
            }
            catch (Exception e) { Fail("Finishing the recording failed: " + e.Message); }
        }
    }

    void BeginBlock(uint startMs, bool keyframe)
    {
        _blockStart = startMs;
        _currentIsKeyframe = keyframe;
        if (keyframe) _lastKeyframe = startMs;
        _encoder.Begin(_current, startMs, keyframe);
        if (keyframe) _fullState(this, startMs);
    }

    void Close(byte[] buffer, uint endMs) => Enqueue(
        new Job { Buffer = buffer, Length = _encoder.Length, StartMs = _blockStart, EndMs = endMs,
            Type = _currentIsKeyframe ? BlockKeyframe : BlockDelta });

    sealed class Job
    {
        public byte[] Buffer = Array.Empty<byte>();
        public int Length;
        public uint StartMs, EndMs;
        public ushort Type;
    }

    void Enqueue(Job job)
    {
        lock (_gate)
        {
            _queue.Enqueue(job);
            if (_queue.Count > _maxQueue) _maxQueue = _queue.Count;
            Monitor.PulseAll(_gate);
        }
    }

    void Run()
    {
        while (true)
        {
            Job job;
            lock (_gate)
            {
                while (_queue.Count == 0)
                {
                    if (_finishing) return;
                    Monitor.Wait(_gate);
                }
                job = _queue.Dequeue();
            }

            // After a failure, jobs are still dequeued so their buffers go back to the stack
            // unwritten.
            if (!Failed)
            {
                try { _writer.Append(job.Type, job.StartMs, job.EndMs, job.Buffer.AsSpan(0, job.Length)); }
                catch (Exception e) { Fail("Writing a block failed, the recording stops: " + e.Message); }
            }

            lock (_gate)
            {
                // Back to the idle ones, unless the encoder is filling it.
                if (!ReferenceEquals(job.Buffer, _current)) _free.Push(job.Buffer);
                Monitor.PulseAll(_gate);
            }
        }
    }

    void Fail(string message)
    {
        // Only the first failure is reported, and _error runs outside the lock.
        lock (_gate) { if (_failed) return; _failed = true; }
        _error(message);
    }
}
