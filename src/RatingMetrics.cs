using ForgeCore;

namespace ForgeReplay;

// The shared seam between the recorder's numbers and the frontend's grouping. Row i of a packed rating
// measurement holds the metric At(i): its dimension decides what it is grouped by, and LowerIsBetter is the
// only thing separating "how much did you deal" from "how much did you take" since both are damage a minute.
// Lives here rather than in the frontend so the two cannot drift apart.
internal readonly record struct RatingMetric(string Key, int Dimension, bool LowerIsBetter);

internal static class RatingMetrics
{
    // Fixed rather than alphabetical: the frontend's score reads Dimensions[0] first.
    internal static readonly string[] Dimensions = { "output", "kills", "accuracy", "survival", "support", "mission" };

    /// <summary>
    /// Row order is the packed order. New entries go at the end, because moving an entry changes
    /// what existing rows mean.
    /// </summary>
    internal static readonly RatingMetric[] All =
    {
        new RatingMetric("damagePerMinute", 0, false), new RatingMetric("killsPerMinute", 1, false), new RatingMetric("weakShare", 2, false),
        new RatingMetric("takenPerMinute", 3, true), new RatingMetric("downsPerMinute", 3, true),
        new RatingMetric("rescuesPerMinute", 4, false), new RatingMetric("gavePerMinute", 4, false), new RatingMetric("interactionsPerMinute", 5, false),
    };

    internal static int IndexOf(string key)
    {
        // Returns -1 for an unknown key. Matching is case-sensitive.
        return Array.FindIndex(All, m => m.Key == key);
    }
}

/// <summary>How a member's rating came out: rated, or left unrated for having too few dimensions.</summary>
internal enum RatingState { Rated, TooFewDimensions }
