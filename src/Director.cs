using ForgeCore;

namespace ForgeReplay;

// Directed preset. It picks which of the four bodies, or which big enemy, the camera follows.
internal static class Director
{
    /// <summary>
    /// Slots 0 to 3 are the bodies, and entities from 4 up to Capacity - 1 are scanned as enemies.
    /// So Poses and EnemyLocomotion must hold at least Capacity entries.
    /// </summary>
    const int Bodies = 4, Capacity = 4096;

    /// <summary>
    /// A marker counts from 1 s before its time to 4 s after it. One at 10,000 ms scores for timeMs
    /// 9,000 through 14,000.
    /// </summary>
    internal const uint WindowBeforeMs = 4000;
    internal const uint WindowAfterMs = 1000;

    // A lead change has to hold for this long, so the camera doesn't flap.
    internal const uint MinStayMs = 12_000;

    // A body is in the action when a fighting enemy is this close.
    internal const float NearEnemy = 15f;

    // How much better a body has to score before the camera leaves the one it's
    // in. The weights this leans on are guesses, so a closer call is a guess too,
    // and the camera would switch bodies every few seconds over them.
    internal const float SwitchMargin = 1.3f;

    // The score of a big enemy that is fighting next to a body.
    internal const float BigEnemy = 7f;

    internal static float Weight(MarkerKind kind) => kind switch
    {
        MarkerKind.Down => 8f,
        MarkerKind.Revive => 6f,
        MarkerKind.Alarm => 5f,
        MarkerKind.Scan => 4f,
        MarkerKind.Reactor => 4f,
        MarkerKind.Kill => 3f,
        MarkerKind.Terminal => 2f,
        MarkerKind.Door => 1f,
        MarkerKind.Chat => 1f,
        _ => 0f,
    };

    // The body to watch at timeMs, or -1 when none is present. `big` answers whether
    // an enemy's kind counts as one the camera will cut to.
    internal static int Choose(WorldState state, Analysis analysis, uint timeMs, int current,
        uint lastSwitchMs, Func<ulong, bool>? big = null)
    {
        Span<float> scores = stackalloc float[Bodies];
        for (int slot = 0; slot < Bodies; slot++)
        {
            if (!state.Poses[slot].Present) { scores[slot] = -1f; continue; }

            // A present body starts at 1, so it outranks absent ones at -1 and its score is never
            // zero when scaled by SwitchMargin. Each fighting enemy within 15 units adds 0.5.
            scores[slot] = 1f;
            ref Pose s = ref state.Poses[slot];
            for (int entity = Bodies; entity < Capacity; entity++)
            {
                ref Pose e = ref state.Poses[entity];
                if (!e.Present) continue;
                // The low two bits of State hold the alert, settled against the locomotion.
                if (EnemyAlerts.Settle((EnemyAlert)(byte)(e.State & 3), state.EnemyLocomotion[entity]) != EnemyAlert.Fighting) continue;
                float dx = e.X - s.X, dy = e.Y - s.Y, dz = e.Z - s.Z;
                if (dx * dx + dy * dy + dz * dz <= NearEnemy * NearEnemy) scores[slot] += 0.5f;
            }
        }
        foreach (Marker m in analysis.Markers)
        {
            // A marker with no slot goes to the nearest body. Whichever is used must be below
            // Bodies, or the span index throws.
            int slot = m.Slot >= 0 ? m.Slot : m.Near;
            if (slot < 0 || m.TimeMs + WindowBeforeMs < timeMs || m.TimeMs > timeMs + WindowAfterMs) continue;
            if (scores[slot] >= 0f) scores[slot] += Weight(m.Kind);
        }
        int best = -1;
        float bestScore = -1f;
        for (int i = 0; i < Bodies; i++)
        {
            // The strict > keeps the lowest slot on a tie.
            if (scores[i] >= 0f && (best < 0 || scores[i] > bestScore)) { best = i; bestScore = scores[i]; }
        }

        // A big enemy fighting next to a body can take the camera from the best body.
        if (big != null)
        {
            foreach ((int entity, _) in state.Enemies)
            {
                float score = EnemyScore(state, entity, big);
                // The strict > means a body scoring 7 or more holds the camera against every big
                // enemy.
                if (score > bestScore) { best = entity; bestScore = score; }
            }
        }

        // current may be an enemy entity. It is rescored here and drops to -1 once it is no longer
        // big, fighting and near a body.
        float currentScore = current >= 0 && current < Bodies
            ? scores[current]
            : current >= Bodies ? EnemyScore(state, current, big) : -1f;

        // With nothing followed, or the followed one gone, the best takes over at once.
        if (current < 0 || currentScore < 0f) return best;

        if (best == current || timeMs - lastSwitchMs < MinStayMs) return current;
        // With the current body at 5, the best must pass 6.5 to take over.
        return bestScore > currentScore * SwitchMargin ? best : current;
    }

    /// <summary>
    /// The range checks come before any index, so an entity outside 4 to Capacity - 1 only gets -1.
    /// </summary>
    static float EnemyScore(WorldState state, int entity, Func<ulong, bool>? big) =>
        big != null
            && entity >= Bodies
            && entity < Capacity
            && state.Enemies.TryGetValue(entity, out var info)
            && big.Invoke(info.Item1)
            && state.Poses[entity].Present
            && EnemyAlerts.Settle((EnemyAlert)(byte)(state.Poses[entity].State & 3), state.EnemyLocomotion[entity]) == EnemyAlert.Fighting
            && Near(state, entity)
            ? BigEnemy : -1f;

    // Whether any body stands within reach of the enemy.
    static bool Near(WorldState state, int entity)
    {
        ref Pose e = ref state.Poses[entity];
        for (int body = 0; body < Bodies; body++)
        {
            ref Pose b = ref state.Poses[body];
            if (!b.Present) continue;
            float dx = b.X - e.X, dy = b.Y - e.Y, dz = b.Z - e.Z;
            if (dx * dx + dy * dy + dz * dz <= NearEnemy * NearEnemy) return true;
        }
        return false;
    }
}
