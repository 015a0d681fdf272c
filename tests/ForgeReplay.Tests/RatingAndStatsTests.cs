/*
 * Checks rating and stats pieces that need no game host: grading a member with the shipped rating
 * table, round-tripping the rating cache, the stats table's row order and cell texts, and dodge
 * inference from tongue events. Each test builds its inputs directly, with Values placing named
 * metrics at the index RatingMetrics gives them.
 */
using ForgeReplay;
using Xunit;

namespace ForgeReplay.Tests;

public class RatingAndStatsTests
{
    /// <summary>
    /// Reads rating.forge from the test output folder, so that file must sit beside the test
    /// assembly.
    /// </summary>
    private static RatingTable Shipped() => RatingTable.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "rating.forge")));

    private static MemberValues Values(params (string Key, double Value)[] known)
    {
        var values = new MemberValues();
        // Metrics that are not named keep the MemberValues default.
        foreach (var (key, value) in known) values.Values[RatingMetrics.IndexOf(key)] = value;
        return values;
    }

    [Fact]
    public void TheShippedTableGradesAMemberWithEnoughDimensions()
    {
        var table = Shipped();
        Assert.Equal((120d, 3), (table.MinSeconds, table.MinDimensions));
        // Output 1 (clamped), kills 0.5, survival (0.5 + 1) / 2: a mean of 0.75 is an A.
        var rated = MemberRating.Rate(table, Values(("damagePerMinute", 400), ("killsPerMinute", 2), ("takenPerMinute", 0.25), ("downsPerMinute", 0)));
        // Three dimensions meet MinDimensions, and their mean is (1 + 0.5 + 0.75) / 3 = 0.75.
        Assert.Equal((RatingState.Rated, "A", 0.75), (rated.State, table.Grades[rated.Grade].Name, rated.Score));
        // Index 3 holds the survival dimension, the only one scoring 0.75 here.
        Assert.Equal(0.75, rated.Dimensions[3].Score);

        // Damage and downs alone give fewer than three dimensions, so no grade is chosen and Grade
        // is -1.
        var few = MemberRating.Rate(table, Values(("damagePerMinute", 400), ("downsPerMinute", 0)));
        Assert.Equal((RatingState.TooFewDimensions, -1), (few.State, few.Grade));
        // A table that lacks its other fields is rejected with FormatException rather than filled
        // with defaults.
        Assert.Throws<FormatException>(() => RatingTable.Parse("{ \"minSeconds\": 1 }"));
    }

    [Fact]
    public void TheRatingCacheKeepsAMembersValues()
    {
        var values = Values(("killsPerMinute", 2.5), ("weakShare", double.NaN));
        values.Estimated[RatingMetrics.IndexOf("killsPerMinute")] = true;
        var cache = new RatingCache();
        cache.Put("a.frpl", "52000-100", 130000, [(2, values)]);

        var back = RatingCache.Read(cache.Write());
        // Has needs both the file name and the second key to match; a different key counts as a
        // miss.
        Assert.True(back.Has("a.frpl", "52000-100"));
        Assert.False(back.Has("a.frpl", "52000-101"));
        // The NaN survives the round trip, and Assert.Equal treats NaN as equal to NaN for
        // doubles.
        Assert.Equal(values.Values, back.MemberOf("a.frpl", 2)!.Values);
        Assert.Equal(values.Estimated, back.MemberOf("a.frpl", 2)!.Estimated);
        Assert.Null(back.MemberOf("a.frpl", 1));
        // Damaged text yields an empty cache instead of an exception.
        Assert.Empty(RatingCache.Read("{ damaged").Recordings);
    }

    [Fact]
    public void TheStatsTableRowsComeInTheirDeclaredOrderWithTheirFigures()
    {
        var p = new PlayerStats
        {
            Kills = 3, BulletDamage = 40, MeleeDamage = 2, Rays = 10, RayHits = 5, Landed = 8, Weak = 3, Backstabs = 1,
            DamageTaken = 17, Downs = 2, Dodges = 4, Revives = 6, Rescues = 7, Packs = 9, Supplied = 11, Woken = 12, Mines = 13,
        };
        var analysis = new Analysis(exact: true) { RecorderSlot = 0 };
        // (int)row == i checks that each row's enum value equals its position in Rows.
        var rows = ReplayFeed.Rows.Select((row, i) => ((int)row == i, ReplayFeed.Key(row), ReplayFeed.Cell(row, p, analysis, 0, 100f).Text));
        // Damage 42 is bullet 40 plus melee 2; weak spots 3 of 8 is 37.5%, shown as 38%.
        Assert.Equal([
            (true, "stats.kills", "3"), (true, "stats.damage", "42"), (true, "stats.hits", "5/10  50%"),
            (true, "stats.weakspots", "3/8  38%"), (true, "stats.backstabs", "1"), (true, "stats.taken", "17"),
            (true, "stats.downs", "2"), (true, "stats.dodges", "4"), (true, "stats.revives", "6"), (true, "stats.rescues", "7"),
            (true, "stats.packs", "9"), (true, "stats.supplied", "11"), (true, "stats.woken", "12"), (true, "stats.mines", "13"),
        ], rows);
    }

    // A tongue launched with no target (encoded 0) and drawn back without a grab or a hurt is a dodge of the
    // nearest player within reach, marked as inferred.
    [Fact]
    public void AnUntargetedTongueDrawnBackIsTheNearestPlayersDodge()
    {
        var state = new WorldState();
        state.Poses[2] = new Pose { Present = true, X = 1f, Z = 1f };
        var inference = new ClientInference(state);
        // The payload holds entity 9, the phase, the tongue position and 0 for no target.
        void Tongue(uint ms, ulong phase) => inference.Take(ms, EventKind.Tongue, new PayloadWriter().Reset().U(9).U(phase).Pos(1.5f, 0f, 1f).U(0).Span.ToArray());
        // Launched at 100 ms with phase 0 and drawn back at 900 ms with phase 1; the only present
        // pose, slot 2, lies 0.5 away on X.
        Tongue(100, 0);
        Tongue(900, 1);
        Assert.Equal([(2, 9, false)], inference.Dodges.Select(d => (d.Slot, d.Entity, d.TargetRecorded)));
    }
}
