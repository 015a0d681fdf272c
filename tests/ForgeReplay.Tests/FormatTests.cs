/*
 * Round-trip tests for the replay's byte formats: single payload fields, the header and the run
 * summary footer. Each test encodes, decodes and compares field by field, and the refusal tests
 * show that Decode throws FormatException on trailing bytes or an enum value it does not accept.
 */
using ForgeReplay;
using Xunit;

namespace ForgeReplay.Tests;

public class FormatTests
{
    [Fact]
    public void PayloadReadsBackFieldForField()
    {
        var w = new PayloadWriter().Reset().U(300).S(-5).Pos(1.5f, -0.004f, 2f).Text("héllo");
        var r = new PayloadReader().Load(w.Span);
        Assert.Equal(300UL, r.U());
        Assert.Equal(-5L, r.S());
        // Positions come back at coarser precision than a float, so -0.004 reads as 0 while 1.5
        // and 2 come back exactly.
        Assert.Equal((1.5f, 0f, 2f), r.Pos());
        Assert.Equal("héllo", r.Text());
        // AtEnd confirms that the four reads consumed every byte the writer produced.
        Assert.True(r.AtEnd);
    }

    [Fact]
    public void PayloadTextIsCutAtWholeCharacters()
    {
        // In UTF-8, a takes 1 byte, é 2 and € 3; the limit of 4 keeps a and é (3 bytes) and drops
        // € whole rather than cutting it.
        var w = new PayloadWriter().Reset().Text("aé€", maxBytes: 4);
        Assert.Equal("aé", new PayloadReader().Load(w.Span).Text());
    }

    [Fact]
    public void HeaderDecodesToTheEncodedValues()
    {
        var h = new ReplayHeader
        {
            ReplayVersion = "1.0.4", GameRevision = 34000, RundownId = 7, RundownName = "R7", Tier = 2, Index = 1,
            BuildSeed = -3, HostIdSeed = 4, SessionSeed = 5, GenerationHash = "abc",
            RecorderName = "Ann", RecorderSlot = 1, RecorderIsHost = true, Start = StartMode.MidJoin,
        };
        h.Plugins.Add(new PluginEntry("g", "1", "h"));
        h.Content.Add(new ContentEntry("p", "x"));
        h.GenerationSections.Add(new NamedHash("zones", "z1"));
        h.Players.Add(new PlayerEntry(1, "Ann", "gear"));
        var d = ReplayHeader.Decode(h.Encode());
        Assert.Equal(("1.0.4", 34000, 7u, "R7", 2, 1), (d.ReplayVersion, d.GameRevision, d.RundownId, d.RundownName, d.Tier, d.Index));
        Assert.Equal((-3, 4, 5, "abc"), (d.BuildSeed, d.HostIdSeed, d.SessionSeed, d.GenerationHash));
        Assert.Equal(("Ann", 1, true, StartMode.MidJoin), (d.RecorderName, d.RecorderSlot, d.RecorderIsHost, d.Start));
        Assert.Equal(h.Plugins, d.Plugins);
        Assert.Equal(h.Content, d.Content);
        Assert.Equal(h.GenerationSections, d.GenerationSections);
        Assert.Equal(h.Players, d.Players);
    }

    [Fact]
    public void HeaderWithTrailingBytesOrUnknownStartIsRefused()
    {
        var bytes = new ReplayHeader().Encode();
        // One extra byte after a valid header is enough to make Decode throw.
        Assert.Throws<FormatException>(() => ReplayHeader.Decode([.. bytes, 0]));
        var start = new ReplayHeader { Start = (StartMode)2 }.Encode();
        Assert.Throws<FormatException>(() => ReplayHeader.Decode(start));
    }

    [Fact]
    public void FooterRoundTripsAndRefusesAnUnknownOutcome()
    {
        var s = new RunSummary
        {
            Outcome = Outcome.Success, DurationMs = 61000, StartUnixMs = 1000, EndUnixMs = 62000,
            Players = [new PlayerStats { Kills = 3, Downs = 1, BulletDamage = 12.5f }],
        };
        var d = RunSummary.Decode(s.Encode());
        Assert.Equal((Outcome.Success, 61000u, 1000L, 62000L), (d.Outcome, d.DurationMs, d.StartUnixMs, d.EndUnixMs));
        Assert.Equal((3, 1, 12.5f), (d.Players[0].Kills, d.Players[0].Downs, d.Players[0].BulletDamage));
        var bad = s.Encode();
        // Byte 0 holds the outcome, and 4 is not an Outcome that Decode accepts.
        bad[0] = 4;
        Assert.Throws<FormatException>(() => RunSummary.Decode(bad));
    }
}
