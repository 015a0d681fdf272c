namespace ForgeReplay;

/// One placed camera position along an authored path.
internal readonly record struct PathKey(float X, float Y, float Z, float Yaw, float Pitch, float Seconds);

/// A short, smooth camera path and the spline that moves it between its
/// placed positions.
internal sealed class CameraPath
{
    internal float Seconds { get; private set; }

    internal void Add(float x, float y, float z, float yaw, float pitch, float speed)
    {
        float seconds = 0;
        if (Keys.Count > 0)
        {
            PathKey previous = Keys[^1];
            // Unwrapped to within 180° of the previous yaw so the spline turns the short way: 350
            // then 10 stores 370. The +540 covers `%` keeping the sign of a negative difference.
            yaw = previous.Yaw + (((yaw - previous.Yaw) % 360f) + 540f) % 360f - 180f;
            float distance = MathF.Sqrt((x - previous.X) * (x - previous.X)
                + (y - previous.Y) * (y - previous.Y)
                + (z - previous.Z) * (z - previous.Z));
            // Time to reach this key from the previous one, never under `LeastSeconds`. Speed is
            // floored so this never divides by zero. The first key takes none.
            seconds = MathF.Max(LeastSeconds, distance / MathF.Max(speed, 0.1f));
        }
        Keys.Add(new PathKey(x, y, z, yaw, pitch, seconds));
        Seconds += seconds;
    }

    internal void Clear()
    {
        Keys.Clear();
        Seconds = 0;
    }

    /// The smallest stretch of one path, in seconds: short enough that two
    /// cuts landing close together still give each a stop to ease into.
    internal const float LeastSeconds = 1f;

    /// Where the caster would stand at `at` seconds in: one Catmull-Rom span
    /// between each pair of placed positions, with the neighbouring ones
    /// supplying the approach into the first and the line out of the last.
    internal bool Sample(float at, out float x, out float y, out float z, out float yaw, out float pitch)
    {
        x = y = z = yaw = pitch = 0;
        if (Keys.Count < 2 || Seconds <= 0)
            return false;

        // The ease spans the whole path, so it starts and stops slowly there, not at each key.
        float eased = ForgeUI.Ease.Smoothstep(Math.Clamp(at / Seconds, 0f, 1f)) * Seconds;
        int span = 1;
        while (span < Keys.Count - 1 && eased > Keys[span].Seconds)
        {
            eased -= Keys[span].Seconds;
            span++;
        }
        // Every key after the first holds at least `LeastSeconds`, so this never divides by zero.
        float t = Math.Clamp(eased / Keys[span].Seconds, 0f, 1f);

        // At either end the missing neighbour repeats the end key.
        PathKey p0 = Keys[Math.Max(0, span - 2)];
        PathKey p1 = Keys[span - 1];
        PathKey p2 = Keys[span];
        PathKey p3 = Keys[Math.Min(Keys.Count - 1, span + 1)];

        x = Curve(p0.X, p1.X, p2.X, p3.X, t);
        y = Curve(p0.Y, p1.Y, p2.Y, p3.Y, t);
        z = Curve(p0.Z, p1.Z, p2.Z, p3.Z, t);
        yaw = Curve(p0.Yaw, p1.Yaw, p2.Yaw, p3.Yaw, t);
        pitch = Curve(p0.Pitch, p1.Pitch, p2.Pitch, p3.Pitch, t);
        return true;
    }

    private static float Curve(float p0, float p1, float p2, float p3, float t) =>
        0.5f * (2f * p1 + (p2 - p0) * t
            + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t * t
            + (3f * p1 - p0 - 3f * p2 + p3) * t * t * t);

    internal List<PathKey> Keys { get; } = [];
}
