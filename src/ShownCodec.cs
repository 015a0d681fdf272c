/*
 * Encodes and decodes the payloads logged under ShownLog's event kinds: tracked objects and their
 * text state, shared names, poses, models, effects and sounds. Each Write has a matching Read that
 * must consume fields in exactly the order they were written. Both sides use
 * PayloadWriter/PayloadReader's unsigned (U), signed (S), position (Pos) and Text fields. Floats
 * travel as rounded fixed-point integers: rotations ×10,000, scales and sizes ×1,000, and fades,
 * weights and gains mostly ×100. A phase, kind or flag field written early decides which later
 * fields exist, so reader branches have to mirror writer branches one for one.
 */
using System;
using MathF = System.MathF;

namespace ForgeReplay;

// Exact wire payloads for the state/event groups. Writer and reader are
// adjacent because neither is meaningful alone; keeping them together prevents
// quantisation and appended-field drift.
internal readonly record struct TrackedStateRecord(int Name, string Value);

internal readonly record struct TrackedRecord(int Name, bool Shown, float X, float Y, float Z,
    float Qx, float Qy, float Qz, float Qw, float Sx, float Sy, float Sz);

/// <summary>
/// Stopped records carry only the identity and StopFade. Weights, when present, must hold one byte
/// per set bit of Joints, because that is the count the reader allocates.
/// </summary>
internal readonly record struct ShownPoseRecord(bool Stopped, byte Anchor, int Id, int Track, int Name, long StartMs,
    bool Loop, float Weight, float FadeIn, float FadeOut, ulong Joints, byte[]? Weights, float StopFade)
{
    internal PoseTrackId Key => new(Anchor, Id, Track);
}

/// <summary>
/// Follows below zero means the model follows nothing. The wire stores Follows+1, so −1 is written
/// as 0 and 4 as 5.
/// </summary>
internal readonly record struct ShownModelRecord(ulong Key, byte Phase, int Name, byte Anchor, int Id, string Path,
    float X, float Y, float Z, float Qx, float Qy, float Qz, float Qw, float Sx, float Sy, float Sz, int Follows)
{
    // The phase that ends a model, and the anchors: none, a person, and a place near the recorded position.
    internal const byte Gone = ShownCodec.ModelEnded, Nothing = 0, PersonHead = 1, Near = ShownCodec.WorldRoot;
}

// The event kinds the shown world is logged under.
internal static class ShownLog
{
    internal const ushort Name = EventKind.ShownName, Effect = EventKind.ShownFx, Sound = EventKind.ShownSound,
        Pose = EventKind.ShownPose, Model = EventKind.ShownModelState, EffectToMe = EventKind.ShownHeld,
        SoundToMe = EventKind.ShownLoop, Tracked = EventKind.TrackedObject, TrackedState = EventKind.TrackedState;
}

internal static class ShownCodec
{
    internal const int StateBytes = 2000;  // state.text cap

    /// <summary>
    /// Layout is name, shown flag (1/0), position, quaternion ×10,000, then scale ×1,000. For
    /// example, Qw 0.70711 is written as 7071 and read back as 0.7071.
    /// </summary>
    internal static PayloadWriter Write(PayloadWriter w, in TrackedRecord t) => w
        .U((ulong)t.Name).U(t.Shown ? 1UL : 0UL)
        .Pos(t.X, t.Y, t.Z)
        // Orientation keeps four decimals so wall and floor graphics cannot
        // snap in large visible increments.
        .S((long)MathF.Round(t.Qx * 10_000f)).S((long)MathF.Round(t.Qy * 10_000f))
        .S((long)MathF.Round(t.Qz * 10_000f)).S((long)MathF.Round(t.Qw * 10_000f))
        .S((long)MathF.Round(t.Sx * 1_000f)).S((long)MathF.Round(t.Sy * 1_000f))
        .S((long)MathF.Round(t.Sz * 1_000f));

    internal static TrackedRecord ReadTracked(PayloadReader r)
    {
        int name = (int)r.U();
        bool shown = r.U() == 1;
        (float x, float y, float z) = r.Pos();
        // C# evaluates arguments left to right, so the seven S() calls consume quaternion and then
        // scale in wire order.
        return new TrackedRecord(name, shown, x, y, z, r.S() / 10_000f, r.S() / 10_000f, r.S() / 10_000f, r.S() / 10_000f,
            r.S() / 1_000f, r.S() / 1_000f, r.S() / 1_000f);
    }

    /// <summary>
    /// A null Value is written as flag 0 with no text. Otherwise flag 1 is followed by the text,
    /// capped at StateBytes.
    /// </summary>
    internal static PayloadWriter Write(PayloadWriter w, in TrackedStateRecord s) => s.Value == null
        ? w.U((ulong)s.Name).U(0)
        : w.U((ulong)s.Name).U(1).Text(s.Value, StateBytes);

    internal static TrackedStateRecord ReadTrackedState(PayloadReader r)
    {
        int name = (int)r.U();
        // Any flag other than 1 yields a null Value.
        return new TrackedStateRecord(name, r.U() == 1 ? r.Text() : null);
    }

    /// <summary>
    /// White is the default colour, so an effect in white omits its colour field.
    /// </summary>
    internal const uint White = 0xFFFF_FFFFu;
    // Kind selects the payload instead of padding every effect with three
    // unused coordinates. 0/2/7 carry direction, 1/3/5 carry a point.
    internal const byte Play = 0, Line = 1, Hold = 2, HeldLine = 3, Release = 4, Beam = 5, Trail = 6, Decal = 7;
    // Direction is scaled by ten on the wire and converted back on read.
    private static bool DirectionB(byte kind) => kind is Play or Hold or Decal;
    private static bool PointB(byte kind) => kind is Line or HeldLine or Beam;
    /// <summary>
    /// WorldRoot also serves as an anchor value. A hidden model anchored there still carries its
    /// position.
    /// </summary>
    internal const byte
        ModelPresent = 0,
        ModelHidden = 1,
        ModelEnded = 2,
        WorldRoot = 3;

    // Shared track names stay in the sparse low-frequency packet.
    internal static PayloadWriter Name(PayloadWriter w, int id, string text, int maxBytes = 200)
        => w.U((ulong)id).Text(text, maxBytes);
    internal static (int Id, string Text) ReadName(PayloadReader r) => ((int)r.U(), r.Text());

    // Loop and the optional weight mask travel in one flag field.
    internal static PayloadWriter Write(PayloadWriter w, in ShownPoseRecord p)
    {
        // The identity comes first so ReadPoseIdentity can parse it on its own.
        w.U(p.Anchor).U((uint)p.Id).U((uint)p.Track);
        if (p.Stopped)
            return w.U(2).U((ulong)Math.Max(0L, (long)MathF.Round(p.StopFade * 1_000f)));
        // Bit 1 marks looping and bit 2 marks a weight list.
        ulong flags = (p.Loop ? 1UL : 0UL) | (p.Weights != null ? 2UL : 0UL);
        // Weight and fades are scaled by 100, so a FadeIn of 0.3 is sent as 30.
        w.U(0).U((ulong)p.Name).S(p.StartMs).U(flags)
            .U((ulong)Math.Round(p.Weight * 100f))
            .U((ulong)Math.Round(p.FadeIn * 100f))
            .U((ulong)Math.Round(p.FadeOut * 100f))
            .U(p.Joints);
        // With Joints 0b1011, the reader expects exactly three weights.
        if (p.Weights != null) foreach (byte weight in p.Weights) w.U(weight);
        return w;
    }

    internal static PoseTrackId ReadPoseIdentity(PayloadReader r)
    {
        // The checked cast throws if the value exceeds 255, and only anchors 1 and 2 are accepted.
        byte anchor = checked((byte)r.U());
        if (anchor is not (1 or 2))
            throw new FormatException("Unknown pose anchor " + anchor + ".");
        // The checked conversions throw when id or track fall outside int range.
        return checked(new PoseTrackId(anchor, (int)r.U(), (int)r.U()));
    }

    internal static ShownPoseRecord ReadPose(PayloadReader r)
    {
        (byte anchor, int id, int track) = ReadPoseIdentity(r);
        ulong phase = r.U();
        if (phase == 2) return new ShownPoseRecord(true, anchor, id, track, 0, 0, false, 0, 0, 0, 0, null, r.U() / 1_000f);
        // Only phase 0 (playing) and phase 2 (stopped) are valid. Any other value is rejected.
        if (phase != 0) throw new FormatException("Unknown pose phase " + phase + ".");
        int name = (int)r.U(); long start = r.S(); ulong flags = r.U();
        float weight = r.U() / 100f, fadeIn = r.U() / 100f, fadeOut = r.U() / 100f;
        ulong joints = r.U(); byte[] weights = null;
        if ((flags & 2UL) != 0)
        {
            weights = new byte[System.Numerics.BitOperations.PopCount(joints)];
            for (int i = 0; i < weights.Length; i++) weights[i] = (byte)r.U();
        }
        return new ShownPoseRecord(false, anchor, id, track, name, start, (flags & 1UL) != 0,
            weight, fadeIn, fadeOut, joints, weights, 0);
    }

    // A clip handover puts two facts on one (asset, bone): the hidden bit in
    // the key keeps the newer record apart from the one that left.
    internal static ulong ModelKey(ulong id, bool hidden) => (id << 1) | (hidden ? 1UL : 0);

    internal static PayloadWriter Write(PayloadWriter w, in ShownModelRecord m)
    {
        // Key and phase are always present, and phase decides everything that follows.
        w.U(m.Key).U(m.Phase);
        // Phase selects one explicit message shape.
        if (m.Phase == ModelEnded) return w;
        // Only a present model carries its name.
        if (m.Phase == ModelPresent) w.U((ulong)m.Name);
        w.U(m.Anchor).U((ulong)m.Id).Text(m.Path, 200);
        // A hidden model anchored anywhere but WorldRoot ends after its path, so it has no
        // position.
        if (m.Phase == ModelHidden && m.Anchor != WorldRoot) return w;
        w.Pos(m.X, m.Y, m.Z);
        // Only a present model sends rotation, scale and the shifted Follows.
        if (m.Phase == ModelPresent) w
            .S((long)MathF.Round(m.Qx * 10_000f)).S((long)MathF.Round(m.Qy * 10_000f))
            .S((long)MathF.Round(m.Qz * 10_000f)).S((long)MathF.Round(m.Qw * 10_000f))
            .S((long)MathF.Round(m.Sx * 1_000f)).S((long)MathF.Round(m.Sy * 1_000f))
            .S((long)MathF.Round(m.Sz * 1_000f)).U((ulong)(m.Follows < 0 ? 0 : m.Follows + 1));
        return w;
    }

    /// <summary>
    /// Fills unused fields with an identity quaternion (Qw 1), unit scale and Follows −1, the same
    /// defaults ReadModel uses for partial records.
    /// </summary>
    internal static ShownModelRecord EndedModel(ulong key) => new(
        key, ModelEnded, 0, 0, 0, "", 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, -1);

    internal static ShownModelRecord ReadModel(PayloadReader r)
    {
        ulong key = r.U(); byte phase = (byte)r.U();
        if (phase == ModelEnded) return EndedModel(key);
        int name = phase == ModelPresent ? (int)r.U() : 0;
        byte anchor = (byte)r.U(); int id = (int)r.U(); string path = r.Text();
        // These three return paths mirror the writer's early exits for hidden and world-root
        // models.
        if (phase == ModelHidden && anchor != WorldRoot)
            return new ShownModelRecord(key, phase, 0, anchor, id, path, 0, 0, 0,
                0, 0, 0, 1, 1, 1, 1, -1);
        (float x, float y, float z) = r.Pos();
        if (phase == ModelHidden) return new ShownModelRecord(key, phase, 0, anchor, id, path,
            x, y, z, 0, 0, 0, 1, 1, 1, 1, -1);
        return new ShownModelRecord(key, phase, name, anchor, id, path,
            x, y, z, r.S() / 10_000f, r.S() / 10_000f,
            r.S() / 10_000f, r.S() / 10_000f, r.S() / 1_000f, r.S() / 1_000f, r.S() / 1_000f,
            (int)r.U() - 1);
    }

    internal static PayloadWriter Write(PayloadWriter w, in ShownFxRecord e)
    {
        // A release carries only its key and kind.
        if (e.Kind == Release)
        {
            return w.U(e.Key).U(Release);
        }
        // Bit 0x01 means a size was given (NaN means none), 0x02 a non-white colour, 0x04 not
        // attached to the head, 0x08 a duration, and 0x10 a fade.
        ulong bits = 0;
        if (!float.IsNaN(e.Size)) { bits |= 0x01; }
        if (e.Colour != White) { bits |= 0x02; }
        if (!e.Head) { bits |= 0x04; }
        if (e.Seconds != 0) { bits |= 0x08; }
        if (e.Fade != 0) { bits |= 0x10; }

        w.U(e.Key).U(e.Kind).U((ulong)e.Name).U(bits).Pos(e.Ax, e.Ay, e.Az);
        // A direction is multiplied by ten before Pos, so 0.5 becomes 5, and the reader divides by
        // ten. Kinds outside both sets send no second vector.
        if (DirectionB(e.Kind)) w.Pos(e.Bx * 10f, e.By * 10f, e.Bz * 10f);
        else if (PointB(e.Kind)) w.Pos(e.Bx, e.By, e.Bz);
        if ((bits & 0x01) != 0) { w.S((long)MathF.Round(e.Size * 1_000f)); }
        if ((bits & 0x02) != 0) { w.U(e.Colour); }
        // Negative durations and fades are floored at zero. A value of 1.234 seconds is sent as
        // 123.
        if ((bits & 0x08) != 0) { w.U((ulong)Math.Max(0L, (long)MathF.Round(e.Seconds * 100f))); }
        if ((bits & 0x10) != 0) { w.U((ulong)Math.Max(0L, (long)MathF.Round(e.Fade * 100f))); }
        return w;
    }

    internal static ShownFxRecord ReadFx(PayloadReader r)
    {
        ulong key = r.U(); byte kind = (byte)r.U();
        // Defaults match an unflagged effect: NaN size, white colour, head-attached, zero duration
        // and zero fade.
        if (kind == Release) return new ShownFxRecord(Release, 0, key, 0, 0, 0, 0, 0, 0,
            float.NaN, White, true, 0, 0);
        int name = (int)r.U(); ulong bits = r.U();
        (float ax, float ay, float az) = r.Pos();
        float bx = 0, by = 0, bz = 0;
        if (DirectionB(kind))
        {
            (float dx, float dy, float dz) = r.Pos();
            bx = dx / 10f; by = dy / 10f; bz = dz / 10f;
        }
        else if (PointB(kind))
        {
            (bx, by, bz) = r.Pos();
        }
        float size = (bits & 0x01) != 0 ? r.S() / 1_000f : float.NaN;
        uint colour = (bits & 0x02) != 0 ? (uint)r.U() : White;
        float seconds = (bits & 0x08) != 0 ? r.U() / 100f : 0, fade = (bits & 0x10) != 0 ? r.U() / 100f : 0;
        // Head is true when bit 0x04 is clear.
        return new ShownFxRecord(kind, name, key, ax, ay, az, bx, by, bz, size, colour, (bits & 0x04) == 0, seconds, fade);
    }

    internal static PayloadWriter Write(PayloadWriter w, in ShownSoundRecord s)
    {
        // Name 0 stops the sound loop and carries only the Loop key.
        if (s.Name == 0) return w.U(s.Loop).U(0);
        // Place shares a field with Self. The reader keeps only the low two bits as Place and bit
        // 4 as Self, so Place 2 with Self set is written as 6. A negative Variant is sent as 0,
        // and Pitch and Gain are scaled by 1,000 and 100.
        return w.U(s.Loop).U((ulong)s.Name).U(s.Place | (s.Self ? 4UL : 0UL)).Pos(s.X, s.Y, s.Z).U((ulong)Math.Max(0, s.Variant))
            .U((ulong)Math.Max(0L, (long)MathF.Round(s.Pitch * 1_000f)))
            .U((ulong)Math.Max(0L, (long)MathF.Round(s.Gain * 100f)));
    }

    internal static ShownSoundRecord ReadSound(PayloadReader r)
    {
        ulong loop = r.U();
        int name = (int)r.U();
        if (name == 0) return new ShownSoundRecord(0, 0, false, 0, 0, 0, 0, 0, 0, loop);
        ulong place = r.U();
        (float x, float y, float z) = r.Pos();
        int variant = (int)r.U();
        float pitch = r.U() / 1_000f, gain = r.U() / 100f;
        return new ShownSoundRecord(name, (byte)(place & 3), (place & 4) != 0, x, y, z,
            variant, pitch, gain, loop);
    }
}
