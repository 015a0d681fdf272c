namespace ForgeReplay;

/// The world as it stands at one point of a replay, and where each body is shown.
internal sealed class WorldState
{
    internal const int MaxEntities = 4096;

    internal const float MotionStep = 0.05f;

    /// <summary>
    /// 63 is the highest bit of a ulong, so every limb LimbBit accepts has its own bit in
    /// LimbsGone.
    /// </summary>
    internal const int MaxLimbId = 64 - 1;

    internal readonly Pose[] Poses = new Pose[MaxEntities];

    internal readonly Dictionary<int, (ulong DataId, ulong Dimension, float Max)> Enemies = new();

    internal readonly Dictionary<StateKey, byte[]> Objects = new();

    internal readonly Dictionary<StateKey, byte[]> Extras = new();

    internal readonly byte[][] PlayerStatus = new byte[4][];

    internal readonly PlayerKit[] PlayerKits = new PlayerKit[4];

    internal readonly float[] PlayerForward = new float[4];

    internal readonly float[] PlayerRight = new float[4];

    internal readonly float[] PlayerCrouch = new float[4];

    internal readonly float[] PlayerAimPitch = new float[4];

    internal readonly byte[] EnemyLocomotion = new byte[MaxEntities];

    internal readonly ulong[] LimbsGone = new ulong[MaxEntities];

    internal readonly List<ItemSpawned> ItemSpawns = new();

    // How long a changed position is eased over, in seconds.
    internal const float SmoothSeconds = 0.06f;

    // Further than this, the shown position jumps to the new one rather than
    // easing to it.
    internal const float SnapMeters = 2.0f;

    // After a longer pause between frames the shown position is taken afresh.
    private const uint SmoothGapMs = 250;

    private readonly float[] ShownX = new float[MaxEntities], ShownY = new float[MaxEntities], ShownZ = new float[MaxEntities];
    private readonly float[] ShownVx = new float[MaxEntities], ShownVy = new float[MaxEntities], ShownVz = new float[MaxEntities];

    private readonly uint[] ShownAt = new uint[MaxEntities];

    private readonly bool[] ShownOn = new bool[MaxEntities];

    internal void Clear()
    {
        // The eased positions are left as they are. With ShownOn false, the next Shown takes the
        // position afresh and overwrites them.
        Array.Clear(ShownOn);
        Array.Clear(Poses);
        Enemies.Clear();
        Objects.Clear();
        Extras.Clear();
        Array.Clear(PlayerStatus);
        Array.Clear(PlayerKits);
        Array.Clear(PlayerForward);
        Array.Clear(PlayerRight);
        Array.Clear(PlayerCrouch);
        Array.Clear(PlayerAimPitch);
        Array.Clear(EnemyLocomotion);
        Array.Clear(LimbsGone);
        ItemSpawns.Clear();
    }

    /// <summary>
    /// A limb above MaxLimbId gives no bit, so it is never recorded, and the shift never goes past
    /// 63.
    /// </summary>
    internal static ulong LimbBit(ulong limb) => limb > MaxLimbId ? 0UL : 1UL << (int)limb;

    /// Where this sample puts the body. Between two known samples it is put
    /// between them.
    internal bool Place(int entity, uint timeMs, out float x, out float y, out float z, out float qx, out float qy, out float qz, out float qw)
    {
        ref var pose = ref Poses[entity];
        if (!pose.Present)
        {
            x = y = z = qx = qy = qz = qw = 0;
            return false;
        }

        // With no next sample, or at or before this sample's time, the sample itself is used.
        if (!pose.HasNext || timeMs <= pose.TimeMs)
        {
            x = pose.X; y = pose.Y; z = pose.Z;
            qx = pose.Qx; qy = pose.Qy; qz = pose.Qz; qw = pose.Qw;
            return true;
        }

        // t is capped at 1, so past NextMs the body waits at the next sample. For example, TimeMs
        // 1000, NextMs 1100 and timeMs 1025 give t = 0.25. HasNext is only set when NextMs is
        // later than TimeMs, so the divisor is never zero.
        float t = MathF.Min(1f, (float)(timeMs - pose.TimeMs) / (pose.NextMs - pose.TimeMs));
        x = pose.X + (pose.NextX - pose.X) * t;
        y = pose.Y + (pose.NextY - pose.Y) * t;
        z = pose.Z + (pose.NextZ - pose.Z) * t;
        // q and -q are the same rotation. When the dot product is negative, the next quaternion is
        // negated so the blend takes the shorter way round.
        float sign = pose.Qx * pose.NextQx + pose.Qy * pose.NextQy + pose.Qz * pose.NextQz + pose.Qw * pose.NextQw < 0 ? -1f : 1f;
        qx = pose.Qx + (pose.NextQx * sign - pose.Qx) * t;
        qy = pose.Qy + (pose.NextQy * sign - pose.Qy) * t;
        qz = pose.Qz + (pose.NextQz * sign - pose.Qz) * t;
        qw = pose.Qw + (pose.NextQw * sign - pose.Qw) * t;
        // A linear blend of unit quaternions comes out shorter than 1, so it is normalised again.
        // Near zero length it is left alone rather than divided by almost nothing.
        float n = MathF.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
        if (n > 1e-6f) { qx /= n; qy /= n; qz /= n; qw /= n; }
        return true;
    }

    /// Where the body is shown, after Place: the same position, eased toward
    /// rather than taken at once, so the body does not stop between samples.
    internal bool Shown(int entity, uint timeMs, out float x, out float y, out float z, out float qx, out float qy, out float qz, out float qw)
    {
        if (!Place(entity, timeMs, out x, out y, out z, out qx, out qy, out qz, out qw))
        {
            ShownOn[entity] = false;
            return false;
        }

        // A position which has jumped, or a body seen after a pause, is shown at
        // once.
        float dx = x - ShownX[entity], dy = y - ShownY[entity], dz = z - ShownZ[entity];
        // The timeMs < ShownAt test comes first, so a backward seek restarts the easing, and the
        // unsigned subtraction after it cannot wrap.
        if (!ShownOn[entity] || timeMs < ShownAt[entity] || timeMs - ShownAt[entity] > SmoothGapMs || dx * dx + dy * dy + dz * dz > SnapMeters * SnapMeters)
        {
            ShownOn[entity] = true;
            ShownAt[entity] = timeMs;
            ShownX[entity] = x; ShownY[entity] = y; ShownZ[entity] = z;
            ShownVx[entity] = ShownVy[entity] = ShownVz[entity] = 0;
            return true;
        }

        float dt = (timeMs - ShownAt[entity]) / 1000f;
        // At the same time as the last call, the eased position is returned unchanged.
        if (dt > 0)
        {
            ShownAt[entity] = timeMs;
            ShownX[entity] = Ease(ShownX[entity], x, ref ShownVx[entity], dt);
            ShownY[entity] = Ease(ShownY[entity], y, ref ShownVy[entity], dt);
            ShownZ[entity] = Ease(ShownZ[entity], z, ref ShownVz[entity], dt);
        }

        // Only the position is eased. The rotation stays as Place gave it.
        x = ShownX[entity]; y = ShownY[entity]; z = ShownZ[entity];
        return true;
    }

    /// A critically damped approach to the target over SmoothSeconds.
    private static float Ease(float current, float target, ref float velocity, float dt)
    {
        const float Omega = 2 / SmoothSeconds;
        float fraction = Omega * dt;
        // This polynomial stands in for exp(-fraction). With Omega about 33.3, a 16 ms frame gives
        // fraction 0.533 and brake 0.586, against an exp of 0.587.
        float brake = 1 / (1 + fraction + 0.48f * fraction * fraction + 0.235f * fraction * fraction * fraction);
        float gap = current - target;
        float hurry = (velocity + Omega * gap) * dt;
        velocity = (velocity - Omega * hurry) * brake;
        return target + (gap + hurry) * brake;
    }
}

/// Where one body was last sampled, and its next sample when one is known.
internal struct Pose
{
    internal bool Present, HasNext;
    internal uint TimeMs, NextMs;
    internal float X, Y, Z, Qx, Qy, Qz, Qw;
    internal float NextX, NextY, NextZ, NextQx, NextQy, NextQz, NextQw;
    internal byte State;
}
