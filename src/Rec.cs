/*
 * Emits recording events from one shared PayloadWriter. Callers call Begin to reset it and fill
 * it, then Emit passes the built bytes to the recorder pipeline, to the counters and to
 * BodyRecorder. EmitState first asks KeyframeStates and skips bytes equal to the state held for
 * that key. On is true only while a pipeline exists and has not failed.
 */
using System;

namespace ForgeReplay;

// Helpers for building and emitting recording events.
internal static class Rec
{
    /// <summary>
    /// One writer serves every event, so each payload must be emitted before the next Begin.
    /// </summary>
    private static readonly PayloadWriter Writer = new();
    internal static readonly KeyframeStates States = new();

    internal static bool On
    {
        get
        {
            BlockPipeline pipeline = PlayerRecorder.Pipeline;
            return pipeline != null && !pipeline.Failed;
        }
    }

    internal static PayloadWriter Begin() => Writer.Reset();

    internal static ulong Key(UnityEngine.Object thing) => Key(thing.GetInstanceID());

    internal static ulong Key(int id) => ForgeCore.Compact.ZigZag(id);

    internal static ReadOnlySpan<byte> Built => Writer.Span;

    internal static void Emit(ushort kind)
    {
        PlayerRecorder.Pipeline?.Event(PlayerRecorder.Now, kind, Writer.Span);
        PlayerRecorder.Count(kind, Writer.Span);
        BodyRecorder.Note(kind, Writer.Span);
    }

    // Emits a state only when it differs from the one already held for that key.
    internal static void EmitState(ushort kind, ulong key, int track = 0, byte anchor = 0)
    {
        if (States.Holds(kind, key, Writer.Span, track, anchor))
        {
            return;
        }

        Emit(kind);
        States.Set(kind, key, Writer.Span, track, anchor);
    }

    internal static void Reset()
    {
        States.Clear();
        Hooks.ResetRecordingState();
        HookFailures = 0;
    }

    internal static int HookFailures { get; private set; }

    /// <summary>
    /// Counts every failure in HookFailures, but logs each message once; Reset puts the count back
    /// to zero.
    /// </summary>
    internal static void Fail(string hook, Exception error)
    {
        HookFailures++;
        Plugin.Logger.ErrorOnce("The " + hook + " recording hook failed: " + error?.ToString());
    }
}
