/*
 * Converts recordings in formats 9 through 12 to format 13 and provides replay camera and HUD
 * layout helpers. ReplayUpgrade copies every chunk into a temporary file and rewrites records only
 * in data chunks. It checks the result twice, first record by record and then by replaying both
 * timelines frame by frame. Only then does the temporary file replace the original. ReplayView
 * chooses and cycles camera modes and subjects, and ReplayZones divides a screen box into the
 * replay HUD regions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ForgeCore;
using ForgeUI;

namespace ForgeReplay;

// The event kinds whose payloads changed between formats.
internal static class EventType
{
    internal const ushort ShownPose = EventKind.ShownPose, Intent = EventKind.PlayerMotion, ShownModelState = EventKind.ShownModelState;
}

/// <summary>
/// The upgrade uses the temporary file as its only scratch state, and the original is left
/// untouched until every check has passed.
/// </summary>
internal static class ReplayUpgrade
{
    /// <summary>
    /// Held for a whole conversion, so only one upgrade runs at a time in this process.
    /// </summary>
    private static readonly object Gate = new object();

    /// <summary>
    /// Accepts only versions 9 to 12. If the log reader reports the file is already version 13, the
    /// method returns without changes and no temporary file is created.
    /// </summary>
    internal static void Upgrade(string path, uint version)
    {
        if (version is < 9 or > 12) throw new InvalidDataException($"No converter is available for recording format {version}.");
        lock (Gate)
        {
            // A random suffix keeps temporary names distinct, and CreateNew fails rather than
            // overwrite an existing file.
            string temp = $"{path}.{Guid.NewGuid():N}.tmp";
            try
            {
                // These are captured before reading and compared after conversion, so a write to
                // the recording made meanwhile aborts the move.
                DateTime originalTime = File.GetLastWriteTimeUtc(path);
                long originalLength;
                using (FileStream original = new(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    originalLength = original.Length;
                    ChunkReader old;
                    try { old = ChunkLog.Open(original, version); }
                    catch (ChunkLogFormatException e) when (e.FoundVersion == 13) { return; }
                    if (old.HasInvalidChunk) throw new InvalidDataException("A legacy chunk fails its checksum.");
                    if (old.Chunks.Count == 0 || old.Chunks[0].Type != ChunkType.Header) throw new InvalidDataException("The old recording has no readable header.");
                    using (FileStream destination = new(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                    {
                        // Chunk types and times are copied as they are, and only the bodies pass
                        // through Rewrite.
                        ChunkWriter writer = ChunkLog.Create(destination, 13);
                        foreach (ChunkInfo chunk in old.Chunks) writer.Append(chunk.Type, chunk.StartMs, chunk.EndMs, Rewrite(old, chunk));
                        if (old.IsComplete) writer.Finish();
                        else
                        {
                            // An unfinished recording is not finished here. Bytes past the
                            // readable part are appended unchanged and flushed to disk before
                            // verification.
                            original.Position = old.ReadableBytes;
                            original.CopyTo(destination);
                            destination.Flush(true);
                        }
                        Verify(old, ChunkLog.Open(destination, 13));
                    }
                }
                // Throwing here lets the finally block delete the temporary file while the
                // original stays as it was.
                if (new FileInfo(path).Length != originalLength || File.GetLastWriteTimeUtc(path) != originalTime)
                    throw new IOException("The recording changed during conversion.");
                File.Move(temp, path, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    /// <summary>
    /// Only Live and Final chunks hold event records, and every other chunk is copied byte for
    /// byte.
    /// </summary>
    private static bool Data(ChunkInfo chunk) => chunk.Type is ChunkType.Live or ChunkType.Final;

    /// <summary>
    /// Returns the original body array when no record needs changing. Otherwise it splices the
    /// replaced records into a copy and keeps every other byte. The callback's lengthAt is where a
    /// record's length prefix starts, and end is where its payload ends.
    /// </summary>
    private static byte[] Rewrite(ChunkReader old, ChunkInfo chunk)
    {
        byte[] body = old.Read(chunk);
        if (body.Length != chunk.RawLength) throw new InvalidDataException("A legacy chunk length disagrees with its index.");
        if (!Data(chunk)) return body;
        using MemoryStream result = new();
        int copied = 0; byte[] length = new byte[10];
        SampleDecoder.EventSpans(body, body.Length, chunk.StartMs, (lengthAt, end, record) =>
        {
            byte[] payload = record.Payload;
            byte[] replacement;
            int offset = 0;
            // The old pose packs three values into one varint: bits 0–1 are the track, bit 2 is
            // the anchor minus one, and the remaining bits are the id. For example, 45 becomes
            // anchor 2, id 5 and track 1, written as separate varints in that order and followed
            // by the untouched rest of the payload.
            if (record.EventType == (int)EventType.ShownPose)
            {
                ulong encoded = Compact.ReadVar(payload, ref offset);
                byte[] fields = new byte[30]; int fieldsLength = 0;
                Compact.WriteVar(fields, ref fieldsLength, ((encoded >> 2) & 1) + 1);
                Compact.WriteVar(fields, ref fieldsLength, encoded >> 3);
                Compact.WriteVar(fields, ref fieldsLength, encoded & 3);
                replacement = new byte[fieldsLength + payload.Length - offset];
                fields.AsSpan(0, fieldsLength).CopyTo(replacement);
                payload.AsSpan(offset).CopyTo(replacement.AsSpan(fieldsLength));
            }
            else if (old.FormatVersion == 9 && record.EventType == (int)EventType.Intent) replacement = AppendDefaults(payload, 2);
            else if (old.FormatVersion < 12 && record.EventType == (int)EventType.ShownModelState && StartsModel(payload)) replacement = AppendDefaults(payload, 1);
            else return;
            // Copies the unchanged bytes since the last splice, then a fresh length prefix and the
            // new payload. This assumes records are reported in increasing order.
            result.Write(body, copied, lengthAt - copied);
            int lengthCount = 0; Compact.WriteVar(length, ref lengthCount, (ulong)replacement.Length);
            result.Write(length, 0, lengthCount); result.Write(replacement);
            copied = end;
        });
        // copied stays 0 only if no record was replaced.
        if (copied == 0) return body;
        result.Write(body, copied, body.Length - copied);
        return result.ToArray();
    }

    /// <summary>
    /// True when the second varint of the payload is zero.
    /// </summary>
    private static bool StartsModel(byte[] payload) { int o = 0; Compact.ReadVar(payload, ref o); return Compact.ReadVar(payload, ref o) == 0; }
    /// <summary>
    /// New arrays start zeroed, so the added trailing bytes are all 0.
    /// </summary>
    private static byte[] AppendDefaults(byte[] payload, int count) { var r = new byte[payload.Length + count]; payload.CopyTo(r, 0); return r; }

    /// <summary>
    /// Throws InvalidDataException on the first mismatch. The first pass compares chunk tables and
    /// decoded records, and the second replays both logs at 60 frames per second.
    /// </summary>
    private static void Verify(ChunkReader old, ChunkReader current)
    {
        // Both logs must agree on completeness and chunk count, and the new one must pass its
        // checksums.
        if (old.IsComplete != current.IsComplete || current.HasInvalidChunk || old.Chunks.Count != current.Chunks.Count) throw new InvalidDataException("The converted recording has a different chunk table.");
        SampleDecoder oldDecoder = new(), newDecoder = new();
        List<Record> previousRecords = new();
        int index = 0;
        foreach (ChunkInfo oldChunk in old.Chunks)
        {
            ChunkInfo chunk = current.Chunks[index++];
            if (oldChunk.Type != chunk.Type || oldChunk.StartMs != chunk.StartMs || oldChunk.EndMs != chunk.EndMs) throw new InvalidDataException("The converted recording changed a chunk's type or time.");
            byte[] oldPayload = old.Read(oldChunk), newPayload = current.Read(chunk);
            if (!Data(oldChunk))
            {
                if (!oldPayload.AsSpan().SequenceEqual(newPayload)) throw new InvalidDataException("The converted recording changed a non-data chunk.");
                // Decoding the copied header and summary checks that they still parse under format
                // 13, and any exception propagates.
                if (oldChunk.Type == ChunkType.Header) ReplayHeader.Decode(newPayload);
                if (oldChunk.Type == ChunkType.Summary) RunSummary.Decode(newPayload);
                continue;
            }
            previousRecords.Clear();
            // Old records are buffered, and each new record must then match the next buffered one
            // in order, with none left over.
            oldDecoder.Decode(oldPayload, oldChunk.RawLength, oldChunk.StartMs, oldChunk.Type == ChunkType.Final, previousRecords.Add);
            int used = 0;
            newDecoder.Decode(newPayload, chunk.RawLength, chunk.StartMs, chunk.Type == ChunkType.Final, matched =>
            {
                if (used == previousRecords.Count || !Equivalent(old.FormatVersion, previousRecords[used++], matched)) throw new InvalidDataException($"A converted record differs at {matched.TimeMs} ms.");
            });
            if (used != previousRecords.Count) throw new InvalidDataException("The converted recording is missing records.");
        }

        // The old side is fed through Rewrite, so playback compares rewritten bytes against what
        // was written, while the target reads the new log directly.
        Timeline previous = new(old, chunk => Rewrite(old, chunk));
        Timeline target = new(current, null);
        if (previous.DurationMs != target.DurationMs) throw new InvalidDataException("The converted duration differs.");
        List<Record> expected = new(); int mark = 0;
        for (long frame = 0; ; frame++)
        {
            // Frame 1 maps to 16 ms and frame 2 to 33 ms. Clamping makes the last frame land
            // exactly on the duration, which ends the loop below.
            uint at = (uint)Math.Min(frame * 1000L / 60L, target.DurationMs);
            expected.Clear(); mark = 0;
            // Both record callbacks collect into one list, so the target must emit the same
            // records in the same order.
            previous.Advance(at, expected.Add, expected.Add);
            target.Advance(at, matched => { if (mark == expected.Count || !SameRecord(expected[mark++], matched)) throw new InvalidDataException($"The converted playback differs at {matched.TimeMs} ms."); }, matched => { if (mark == expected.Count || !SameRecord(expected[mark++], matched)) throw new InvalidDataException($"The converted playback differs at {matched.TimeMs} ms."); });
            if (mark != expected.Count || !EqualStates(previous.State, target.State)) throw new InvalidDataException($"The converted playback differs at {at} ms.");
            if (at == target.DurationMs) break;
        }
    }

    /// <summary>
    /// Compares only the Extras entries, in enumeration order. Equal counts guarantee the second
    /// enumerator never runs out.
    /// </summary>
    private static bool EqualStates(WorldState old, WorldState current)
    {
        if (old.Extras.Count != current.Extras.Count) return false;
        using var oldExtras = old.Extras.GetEnumerator();
        using var currentExtras = current.Extras.GetEnumerator();
        while (oldExtras.MoveNext())
        {
            currentExtras.MoveNext();
            if (oldExtras.Current.Key != currentExtras.Current.Key || !oldExtras.Current.Value.AsSpan().SequenceEqual(currentExtras.Current.Value)) return false;
        }
        return true;
    }

    /// <summary>
    /// The with copies compare every member except Payload. Payload arrays are then compared by
    /// content, because arrays compare by reference.
    /// </summary>
    private static bool SameRecord(Record a, Record b) => a with { Payload = null } == b with { Payload = null } && a.Payload.AsSpan().SequenceEqual(b.Payload);

    /// <summary>
    /// Decides whether a new record is a valid conversion of an old one. Apart from the payload,
    /// everything must be equal. Identical bytes pass, and the allowed differences depend on the
    /// old version and the event type.
    /// </summary>
    private static bool Equivalent(uint version, Record previous, Record next)
    {
        if (previous with { Payload = null } != next with { Payload = null }) return false;
        byte[] a = previous.Payload, b = next.Payload;
        if (a == null || b == null) return a == b;
        if (next.EventType == (int)EventType.ShownPose)
        {
            int oldOffset = 0; ulong encoded = Compact.ReadVar(a, ref oldOffset);
            PayloadReader current = new(b);
            ShownPoseRecord pose = ShownCodec.ReadPose(current);
            // Skips the three new pose varints so that the trailing bytes of both payloads can be
            // compared directly.
            int newOffset = 0; Compact.ReadVar(b, ref newOffset); Compact.ReadVar(b, ref newOffset); Compact.ReadVar(b, ref newOffset);
            return current.AtEnd && pose.Id == (long)(encoded / 8) && pose.Anchor == 1 + (encoded / 4) % 2 && pose.Track == (long)(encoded % 4) && a.AsSpan(oldOffset).SequenceEqual(b.AsSpan(newOffset));
        }
        if (a.AsSpan().SequenceEqual(b)) return true;
        if (version == 9 && next.EventType == (int)EventType.Intent)
        {
            // A version 9 intent is accepted only if it holds exactly one U and two S values,
            // followed in the new payload by two zero bytes.
            PayloadReader old = new(a); old.U(); old.S(); old.S();
            return old.AtEnd && HasDefaults(a, b, 2);
        }
        if (version < 12 && next.EventType == (int)EventType.ShownModelState)
        {
            PayloadReader current = new(b);
            var model = ShownCodec.ReadModel(current);
            // The defaulted model state must decode with phase 0, follows -1 and one zero byte
            // added.
            return current.AtEnd && model.Phase == 0 && model.Follows == -1 && HasDefaults(a, b, 1);
        }
        return false;
    }

    /// <summary>
    /// True when current is old plus exactly count trailing zero bytes.
    /// </summary>
    private static bool HasDefaults(byte[] old, byte[] current, int count)
        => current.Length == old.Length + count && old.AsSpan().SequenceEqual(current.AsSpan(0, old.Length)) && System.Linq.Enumerable.All(System.Linq.Enumerable.Skip(current, old.Length), value => value == 0);
}

internal static class ReplayView
{
    /// <summary>
    /// Picking a new subject keeps the current mode, or Orbit if none is set. Picking the same
    /// subject again switches Follow or Orbit to Eye, and any other mode to Orbit.
    /// </summary>
    internal static ViewMode Select(ViewMode mode, int current, int chosen)
        => chosen != current ? mode != default(ViewMode) ? mode : ViewMode.Orbit : mode is ViewMode.Follow or ViewMode.Orbit ? ViewMode.Eye : ViewMode.Orbit;

    /// <summary>
    /// Cycles Orbit, Follow, Eye, Free and back to Orbit. Any unlisted mode goes to Orbit.
    /// </summary>
    internal static ViewMode NextPersonView(ViewMode mode)
        => mode == ViewMode.Orbit ? ViewMode.Follow
            : mode == ViewMode.Follow ? ViewMode.Eye
            : mode == ViewMode.Eye ? ViewMode.Free
            : ViewMode.Orbit;

    /// <summary>
    /// Walks from current in the given direction, wrapping around, and returns the first present
    /// slot. It returns current when no slot is present or the array is empty.
    /// </summary>
    internal static int Next(bool[] present, int current, int direction)
    {
        int count = present.Length;
        for (int step = 1; step <= count; step++)
        {
            // The double modulo keeps negative steps in range: with 4 slots, current 0 and
            // direction -1, the result is (-1 % 4 + 4) % 4 = 3.
            int candidate = ((current + direction * step) % count + count) % count;
            if (present[candidate]) return candidate;
        }
        return current;
    }

    /// <summary>
    /// Where the eyes of a diver with this recorded locomotion are.
    /// </summary>
    internal static float EyeHeight(int locomotion) => locomotion switch
    {
        1 => 0.95f,
        7 => 0.45f,
        _ => 1.6f,
    };
}

/// <summary>
/// Top is greater than Bottom in these boxes, so y grows upward. Mission is the left side panel.
/// </summary>
internal readonly record struct ReplayZones(HudBox Work, HudBox Bottom, HudBox Mission, HudBox Tabs, HudBox Corner, HudBox Cards, HudBox Hints, HudBox Views, HudBox Middle)
{
    private const float SideShare = 0.26f, SideMin = 420, SideMax = 760;

    internal static ReplayZones Of(HudBox screen, float margin, float bar, float row, float gap, float cardWidth, float tabsWidth)
    {
        float left = screen.Left + margin, right = screen.Right - margin;
        var bottom = new HudBox(left, screen.Bottom + margin, right, screen.Bottom + bar);
        var work = new HudBox(left, bottom.Top + gap, right, screen.Top - margin);
        // About a quarter of the working width, clamped to 420–760. For a 2000-wide area the
        // result is 520. For 900 the lower bound drops to a third, giving 300.
        float sideWidth = Math.Clamp(work.Width * SideShare, Math.Min(SideMin, work.Width / 3), SideMax);
        var corner = new HudBox(right - sideWidth, work.Top - row, right, work.Top);
        var hints = new HudBox(right - sideWidth, work.Bottom + row + gap, right, work.Bottom + 2 * row + gap);
        var cards = new HudBox(right - Math.Min(cardWidth, sideWidth), hints.Top + gap, right, corner.Bottom - gap);
        var tabs = new HudBox(left, work.Bottom, left + Math.Min(tabsWidth, sideWidth), work.Bottom + row);
        var leftPanel = new HudBox(left, tabs.Top + gap, left + sideWidth, work.Top);
        var views = new HudBox(tabs.Right + gap, work.Bottom, right, work.Bottom + row);
        var middle = new HudBox(leftPanel.Right + gap, views.Top + gap, corner.Left - gap, work.Top);
        return new ReplayZones(work, bottom, leftPanel, tabs, corner, cards, hints, views, middle);
    }

    /// <summary>
    /// Spans from the left of the work area to just left of the cards, and from above the tabs up
    /// to the given top.
    /// </summary>
    internal HudBox Panels(float top, float gap) => new(Work.Left, Tabs.Top + gap, Cards.Left - gap, top);
}
