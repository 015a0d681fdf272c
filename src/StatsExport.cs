/*
 * Builds a run's stats as one indented JSON object in memory and returns it as a string, while
 * PathOf gives the file name that sits beside the recording. Json writes the header fields, then a
 * four-slot players array, the team damage block, and the kills, highlights and notes arrays in
 * that order. It then hands the still-open root object to ReportJson.Write so that section lands
 * in the same object before it is closed.
 */
using System.Globalization;
using System.Text.Json;

namespace ForgeReplay;

/// <summary>The machine-readable side of a run's report: the same numbers the text report
/// prints, written as one JSON object in a ".stats.forge" file beside the recording.</summary>
internal static class StatsExport
{
    /// <summary>The sibling of the recording: same name, ".stats.forge".</summary>
    internal static string PathOf(string recording) => Path.ChangeExtension(recording, ".stats.forge");

    /// <summary>The run as JSON: header, per-player stats, team damage, kills, highlights
    /// and notes, then the report's own section.</summary>
    internal static string Json(Analysis analysis, ReplayHeader header, uint durationMs,
        IReadOnlyList<Highlight> highlights, RunSummary footer = null)
    {
        using MemoryStream io = new();
        using Utf8JsonWriter w = new(io, new JsonWriterOptions { Indented = true });
        w.WriteStartObject();
        w.WriteNumber("schema", 1);
        w.WriteNumber("rundown", header.RundownId);
        w.WriteNumber("tier", header.Tier);
        w.WriteNumber("index", header.Index);
        w.WriteString("recorder", header.RecorderName);
        w.WriteBoolean("host", header.RecorderIsHost);
        w.WriteNumber("durationMs", durationMs);
        w.WriteStartArray("players");
        // The players array always has four entries, slots 0 to 3, so analysis.Players must hold
        // at least four items indexed by slot.
        for (int slot = 0; slot < 4; slot++)
        {
            PlayerStats p = analysis.Players[slot];
            w.WriteStartObject();
            w.WriteNumber("slot", slot);
            // A name is written for each header entry whose slot matches; a slot that no entry
            // claims gets no "name" field at all.
            foreach (PlayerEntry e in header.Players)
                if (e.Slot == slot) w.WriteString("name", e.Name);
            w.WriteNumber("rays", p.Rays);
            w.WriteNumber("rayHits", p.RayHits);
            w.WriteNumber("bulletHits", p.BulletHits);
            w.WriteNumber("landed", p.Landed);
            w.WriteNumber("weak", p.Weak);
            w.WriteNumber("backstabs", p.Backstabs);
            // The damage cell comes from the same call the feed uses, and only its quality is
            // kept, lower-cased; for example, Empty becomes "empty".
            w.WriteString("damageQuality", ReplayFeed.Cell(StatRow.Damage, p, analysis, slot, 0f).Quality.ToString().ToLowerInvariant());
            w.WriteNumber("bulletDamage", p.BulletDamage);
            w.WriteNumber("meleeDamage", p.MeleeDamage);
            w.WriteNumber("explosionDamage", p.ExplosionDamage);
            w.WriteNumber("damageTaken", p.DamageTaken);
            w.WriteNumber("takenShare", p.TakenShare);
            w.WriteNumber("kills", p.Kills);
            w.WriteNumber("downs", p.Downs);
            w.WriteNumber("revives", p.Revives);
            w.WriteNumber("rescues", p.Rescues);
            w.WriteNumber("packs", p.Packs);
            w.WriteNumber("supplied", p.Supplied);
            w.WriteNumber("woken", p.Woken);
            w.WriteNumber("mines", p.Mines);
            w.WriteNumber("dodges", p.Dodges);
            // Which of this player's numbers are estimates rather than counts.
            w.WriteStartArray("estimated");
            // Every StatKind value is tested, so the array lists the flagged kinds in enum order
            // and stays empty when none is flagged.
            foreach (StatKind key in Enum.GetValues<StatKind>())
                if (p.Estimated(key)) w.WriteStringValue(key.ToString());
            w.WriteEndArray();
            w.WriteEndObject();
        }
        w.WriteEndArray();
        // Team damage covers only the slots for which EverHeld is true, judged from the header's
        // players and the presence data.
        StatCell team = ReplayFeed.TeamDamage(
            analysis.Players, analysis, Enumerable.Range(0, 4).Where(slot => ReplayFeed.EverHeld(slot, header.Players, analysis.Presence)));
        w.WriteStartObject("team");
        w.WriteString("damageQuality", team.Quality.ToString().ToLowerInvariant());
        // An Empty cell is written as null. Otherwise the cell's text is parsed back with the
        // invariant culture, so it must be a plain number such as "1234.5" or Parse throws.
        if (team.Quality == StatQuality.Empty) w.WriteNull("damage");
        else w.WriteNumber("damage", double.Parse(team.Text, CultureInfo.InvariantCulture));
        w.WriteEndObject();
        w.WriteStartArray("kills");
        foreach (KillLine kill in analysis.Kills)
        {
            w.WriteStartObject();
            w.WriteNumber("ms", kill.TimeMs);
            w.WriteNumber("slot", kill.Killer);
            w.WriteNumber("kind", kill.Kind);
            w.WriteNumber("enemy", kill.EnemyDataId);
            w.WriteBoolean("exact", kill.Exact);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteStartArray("highlights");
        foreach (Highlight h in highlights)
        {
            w.WriteStartObject();
            w.WriteNumber("ms", h.TimeMs);
            w.WriteString("kind", h.Kind.ToString());
            w.WriteNumber("slot", h.Slot);
            w.WriteNumber("count", h.Count);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteStartArray("notes");
        foreach (NoteLine n in analysis.Notes)
        {
            w.WriteStartObject();
            w.WriteNumber("ms", n.TimeMs);
            w.WriteString("mod", n.ModId);
            w.WriteString("kind", n.Kind);
            w.WriteString("payload", n.Payload);
            w.WriteBoolean("mark", n.Mark);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        // The root object is still open here, so the fields ReportJson.Write adds sit beside the
        // ones above.
        ReportJson.Write(w, analysis, footer);
        w.WriteEndObject();
        // Flushing pushes the writer's buffered bytes into the stream; without it the decode below
        // would miss some of the output.
        w.Flush();
        // GetBuffer returns the whole backing array, which can be longer than what was written, so
        // only io.Length bytes are decoded.
        return System.Text.Encoding.UTF8.GetString(io.GetBuffer(), 0, (int)io.Length);
    }
}
