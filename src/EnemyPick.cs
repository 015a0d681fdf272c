namespace ForgeReplay;

/// Picking a creature to follow, in plain numbers.
internal static class EnemyPick
{
    /// Metres: how far from a position a creature is still offered.
    internal const float Reach = 40f;

    /// Degrees either side of where it is pointed, and the reach on its own.
    internal const float AimDegrees = 6f;
    internal const float AimReach = 80f;

    /// The bar sits above where a body's origin does.
    internal const float BodyUp = 1f;

    /// Every live thing inside `Reach`, the aggroed ahead of the rest, the
    /// big ones ahead of the others, and the nearer ahead of the farther.
    internal static void Ranked(WorldState state, float x, float y, float z, Func<ulong, bool>? big, List<int> into)
    {
        into.Clear();
        List<(int Entity, int Rank, float Distance)> order = [];
        foreach ((int entity, (ulong data, ulong _, float _)) in state.Enemies)
        {
            ref Pose pose = ref state.Poses[entity];
            if (!pose.Present)
                continue;

            float dx = pose.X - x;
            float dy = pose.Y - y;
            float dz = pose.Z - z;
            float squared = dx * dx + dy * dy + dz * dz;
            // Compared squared, so no root is taken per creature.
            if (squared > Reach * Reach)
                continue;

            // The alert the creature has settled into by now, read off what
            // it was doing lately rather than the last frame alone.
            bool alerted = ForgeCore.EnemyAlerts.Settle((ForgeCore.EnemyAlert)(pose.State & 3), state.EnemyLocomotion[entity])
                == ForgeCore.EnemyAlert.Attack;

            // The aggroed come first: the scout is the one starting to swing.
            order.Add((entity, (alerted ? 0 : 2) + (big?.Invoke(data) == true ? 0 : 1), squared));
        }

        // Ranks run 0 for aggroed and big, 1 for aggroed, 2 for big, 3 for the rest. A null `big`
        // makes none big. Squared distance sorts the same as distance.
        order.Sort((a, b) => a.Rank != b.Rank ? a.Rank.CompareTo(b.Rank) : a.Distance.CompareTo(b.Distance));
        foreach ((int entity, _, _) in order)
            into.Add(entity);
    }

    /// The one after `current` in that order, wrapping round; -1 when there is
    /// none at all.
    internal static int Next(List<int> ranked, int current)
        => ranked.Count == 0 ? -1 : ranked[(ranked.IndexOf(current) + 1) % ranked.Count];

    /// Whatever is within `AimDegrees` of where the head turned toward, the
    /// one most nearly in line.
    internal static int Aimed(WorldState state, float x, float y, float z,
        float fx, float fy, float fz)
    {
        int best = -1;
        // Starts at the cone's edge, cos 6° ≈ 0.9945, so only creatures inside the cone can win,
        // and each winner narrows it.
        float bestDot = MathF.Cos(AimDegrees * MathF.PI / 180f);
        foreach ((int entity, _) in state.Enemies)
        {
            ref Pose pose = ref state.Poses[entity];
            if (!pose.Present)
                continue;

            float dx = pose.X - x;
            float dy = pose.Y + BodyUp - y;
            float dz = pose.Z - z;
            float length = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            // Anything too close to give a direction is skipped, which also keeps the division
            // below off a near-zero length.
            if (length < 0.1f || length > AimReach)
                continue;

            // This is the cosine only when the forward vector is unit length.
            float dot = (dx * fx + dy * fy + dz * fz) / length;
            if (dot <= bestDot)
                continue;

            bestDot = dot;
            best = entity;
        }
        return best;
    }
}
