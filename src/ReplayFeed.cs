using System;
using System.Collections.Generic;

namespace ForgeReplay;

// The stats rows, in the order the tables show them.
internal enum StatRow
{
    Kills, Damage, Hits, WeakSpots, Backstabs, Taken, Downs, Dodges, Revives, Rescues, Packs, Supplied, Woken, Mines
}

// The side panel's cells, and who holds each slot.
internal static class ReplayFeed
{
    // A full health bar: what makes a mini-boss-class enemy a boss.
    internal const float BossHealth = 1000f;

    private const Int32 MiniBossClass = 3; // Enemies.EnemyClassType.MiniBoss

    // How many lines a loadout has: gaps up to this count are filled.
    private const Int32 LoadoutLines = 4;

    // Every row, in declaration order.
    internal static readonly StatRow[] Rows =
        (StatRow[])Enum.GetValues(typeof(StatRow));

    // Rows that are filled by inference where the data allows it.
    internal static readonly StatRow[] InferredRows =
    {
        StatRow.Taken, StatRow.Rescues, StatRow.Packs, StatRow.Supplied,
        StatRow.Woken, StatRow.Mines, StatRow.Dodges
    };

    internal static String Key(StatRow row)
    {
        // The key is the row name lower-cased under the invariant culture, so StatRow.WeakSpots
        // gives "stats.weakspots". Renaming an enum member changes its key.
        return "stats." + row.ToString().ToLowerInvariant();
    }

    internal static StatCell Cell(
        StatRow row, PlayerStats p, Analysis analysis, Int32 slot, Single fullHealth)
    {
        // Settled and RecorderSlot only affect the Hits row.
        Boolean settled = analysis.Settled;
        Int32 recorder = analysis.RecorderSlot;
        switch (row)
        {
            case StatRow.Kills:
                // An unknown kill count shows as empty, not as zero.
                if (!analysis.KillsKnown(slot)) return Show(StatQuality.Empty, "");
                return Show(
                    p.Estimated(StatKind.Kill)
                        ? StatQuality.Estimate
                        : StatQuality.Exact, Whole(p.Kills));
            case StatRow.Damage:
                if (!analysis.DamageKnown(slot)) return Show(StatQuality.Empty, "");
                // Any estimated hit kind makes the sum an estimate.
                return Show(
                    p.Estimated(StatKind.Bullet) || p.Estimated(StatKind.Melee) ||
                    p.Estimated(StatKind.Explosion)
                        ? StatQuality.Estimate
                        : StatQuality.Exact,
                    Amount(p.BulletDamage + p.MeleeDamage + p.ExplosionDamage));
            case StatRow.WeakSpots:
                if (!analysis.HitsKnown(slot)) return Show(StatQuality.Empty, "");
                // Zero landed hits shows "0" and skips the division. Otherwise 3 weak of 8 landed
                // shows "3/8  38%", since 37.5 rounds with the "0" format.
                return Show(StatQuality.Exact, p.Landed == 0
                    ? "0"
                    : p.Weak + "/" + p.Landed + "  " +
                      (100f * p.Weak / p.Landed).ToString(
                          "0", System.Globalization.CultureInfo.InvariantCulture) +
                      "%");
            case StatRow.Backstabs:
                if (!analysis.HitsKnown(slot)) return Show(StatQuality.Empty, "");
                return Show(StatQuality.Exact, Whole(p.Backstabs));
            case StatRow.Hits:
                // Zero rays returns before the percentage, so the division below never has a zero
                // divisor.
                if (p.Rays == 0) return Show(StatQuality.Exact, "0");
                Boolean mine = slot == recorder;
                // Once settled, another player's hits are her bullet hits,
                // never more than her rays; otherwise the raw ray hits.
                Int32 bulletHits = settled && !mine
                    ? Math.Min(p.BulletHits, p.Rays)
                    : p.RayHits;
                // The recorder's own hits are always exact. Another slot's hits become exact once
                // the analysis is settled.
                return Show(
                    settled || mine
                        ? StatQuality.Exact
                        : StatQuality.Estimate,
                    bulletHits + "/" + p.Rays + "  " +
                        (100f * bulletHits / p.Rays).ToString(
                            "0", System.Globalization.CultureInfo.InvariantCulture) +
                        "%",
                    // No hits at all is never shown as an estimate.
                    bulletHits != 0);
            case StatRow.Taken:
                // Exact where the slot's damage taken is known; otherwise
                // her share of health lost times her full health.
                if (analysis.HurtExact(slot))
                    return Show(StatQuality.Exact, Amount(p.DamageTaken));
                // The negated comparison also rejects a NaN full health, not just zero or negative
                // values.
                if (!analysis.Estimable(StatKind.TakenShare, slot) || !(fullHealth > 0f))
                    return Show(StatQuality.Empty, "");
                return Show(StatQuality.Estimate,
                    Amount(p.TakenShare * fullHealth));
            case StatRow.Downs:
                return Show(StatQuality.Exact, Whole(p.Downs));
            case StatRow.Revives:
                return Show(StatQuality.Exact, Whole(p.Revives));
            case StatRow.Rescues:
                return Counted(analysis, p, StatKind.Rescue, slot, p.Rescues);
            case StatRow.Packs:
                return Counted(analysis, p, StatKind.Pack, slot, p.Packs);
            case StatRow.Supplied:
                return Counted(analysis, p, StatKind.Supplied, slot, p.Supplied);
            case StatRow.Woken:
                return Counted(analysis, p, StatKind.Woken, slot, p.Woken);
            case StatRow.Mines:
                return Counted(analysis, p, StatKind.Mine, slot, p.Mines);
            // Dodges and any row not listed above end here.
            default:
                return Counted(analysis, p, StatKind.Dodge, slot, p.Dodges);
        }
    }

    internal static StatCell TeamDamage(
        PlayerStats[] players, Analysis analysis, IEnumerable<Int32> slots)
    {
        Single sum = 0f;
        Boolean estimate = false;
        foreach (Int32 slot in slots)
        {
            // A full health of 0 is harmless here because the Damage row never reads it.
            StatCell cell = Cell(StatRow.Damage, players[slot], analysis, slot, 0f);
            // One unknown slot empties the whole team cell. No slots at all gives an exact "0".
            if (cell.Quality == StatQuality.Empty) return Show(StatQuality.Empty, "");
            estimate |= cell.Quality == StatQuality.Estimate;
            sum += players[slot].BulletDamage + players[slot].MeleeDamage +
                   players[slot].ExplosionDamage;
        }
        return Show(estimate ? StatQuality.Estimate : StatQuality.Exact, Amount(sum));
    }

    private static StatCell Counted(
        Analysis analysis, PlayerStats p, StatKind kind, Int32 slot, Int32 count)
    {
        // A positive count is shown even where the kind is not estimable.
        if (count > 0)
        {
            return Show(p.Estimated(kind)
                ? StatQuality.Estimate
                : StatQuality.Exact, Whole(count));
        }
        // A zero count shows an exact "0" when the kind is estimable for the slot, and empty
        // otherwise.
        return analysis.Estimable(kind, slot)
            ? Show(StatQuality.Exact, "0")
            : Show(StatQuality.Empty, "");
    }

    private static StatCell Show(
        StatQuality quality, String value, Boolean nonZero = true)
    {
        // An estimate is demoted to exact when its value is "0" or the caller passes nonZero as
        // false. A zero is therefore never flagged as estimated. An empty cell always shows "—",
        // whatever value was passed.
        if (quality == StatQuality.Estimate && (value == "0" || !nonZero))
            quality = StatQuality.Exact;
        return new StatCell(quality == StatQuality.Empty ? "—" : value, quality);
    }

    // Notable kills: scouts by their role, bosses by their bar.
    internal static Boolean NotableKill(
        Boolean scoutRole, Int32 enemyClass, Single health)
    {
        return scoutRole || Boss(enemyClass, health);
    }

    // A full bar on a mini-boss-class or bigger body.
    internal static Boolean Boss(Int32 enemyClass, Single health)
    {
        // Both conditions are needed: class 3 at 1000 health is a boss, but class 3 at 999 is not.
        return enemyClass >= MiniBossClass && health >= BossHealth;
    }

    // The class alone, whatever the health.
    internal static Boolean Big(Int32 enemyClass)
    {
        return enemyClass >= MiniBossClass;
    }

    private static String Whole(Int32 value)
    {
        return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static String Amount(Single value)
    {
        return value.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
    }

    // Who holds a slot at this moment: the header's roster first, then the
    // presence lines up to now move her through leaves and rejoins.
    internal static SlotHolder Holder(
        Int32 slot, UInt32 timeMs,
        IReadOnlyList<PlayerEntry> header,
        IReadOnlyList<PresenceLine> presence,
        String fallback)
    {
        Boolean joined = false;
        Boolean seen = false;
        String name = fallback;
        String loadout = "";
        foreach (PlayerEntry entry in header)
        {
            if (entry.Slot != slot) continue;
            // With several header entries for one slot, the last entry's name and loadout win.
            joined = seen = true;
            name = entry.Name;
            loadout = entry.Loadout;
        }
        foreach (PresenceLine line in presence)
        {
            // Presence must be time-sorted for this break. A line stamped exactly at timeMs has
            // already taken effect.
            if (line.TimeMs > timeMs) break;
            if (line.Slot != slot) continue;
            // A leave line clears joined but keeps the last known name and loadout.
            joined = line.Joined;
            seen = true;
            if (line.Joined)
            {
                // A join line with a null name or loadout keeps the earlier value.
                if (line.Name != null) name = line.Name;
                if (line.Loadout != null) loadout = line.Loadout;
            }
        }
        // A joined holder's empty loadout lines are filled from her
        // slot's join lines.
        return new SlotHolder(joined, name,
            joined ? Completed(slot, timeMs, loadout, presence) : loadout, seen);
    }

    // Fill the loadout's empty lines from any same-slot join line that
    // names them, earliest first. Lines are \n-joined.
    private static String Completed(
        Int32 slot, UInt32 timeMs, String loadout,
        IReadOnlyList<PresenceLine> presence)
    {
        String[] lines = loadout.Split('\n');
        Boolean gap = false;
        for (Int32 i = 0; i < LoadoutLines; i++)
            if (i >= lines.Length || lines[i].Trim().Length == 0) gap = true;
        if (!gap) return loadout;
        // Lines past the fourth are kept as they are but never filled.
        String[] merged = new String[Math.Max(LoadoutLines, lines.Length)];
        for (Int32 i = 0; i < merged.Length; i++)
            merged[i] = i < lines.Length ? lines[i] : "";
        foreach (PresenceLine line in presence)
        {
            if (line.Slot != slot || !line.Joined || line.Loadout == null) continue;
            String[] parts = line.Loadout.Split('\n');
            // A line filled by an earlier join line is never overwritten by a later one.
            for (Int32 i = 0; i < LoadoutLines && i < parts.Length; i++)
                if (merged[i].Trim().Length == 0 && parts[i].Trim().Length > 0)
                    merged[i] = parts[i];
        }
        return String.Join("\n", merged);
    }

    // How many presence lines have taken effect by this moment.
    internal static Int32 PresenceUpTo(
        IReadOnlyList<PresenceLine> presence, UInt32 timeMs)
    {
        // The count includes lines stamped exactly at timeMs, matching Holder.
        Int32 i = 0;
        while (i < presence.Count && presence[i].TimeMs <= timeMs) i++;
        return i;
    }

    // Has this slot ever held a player this run.
    internal static Boolean EverHeld(
        Int32 slot, IReadOnlyList<PlayerEntry> header,
        IReadOnlyList<PresenceLine> presence)
    {
        foreach (PlayerEntry entry in header)
            if (entry.Slot == slot) return true;
        foreach (PresenceLine line in presence)
            if (line.Slot == slot && line.Joined) return true;
        return false;
    }

    // The index of the first chat line not before this moment; chat is
    // time-sorted.
    internal static Int32 NextChat(IReadOnlyList<ChatLine> chat, UInt32 timeMs)
    {
        // This uses a strict comparison, unlike PresenceUpTo, so a chat line stamped exactly at
        // timeMs is the one returned.
        Int32 i = 0;
        while (i < chat.Count && chat[i].TimeMs < timeMs) i++;
        return i;
    }

    // The "Name" value on one line of a loadout; empty when the line or
    // the name is missing.
    internal static String GearName(String loadout, Int32 line)
    {
        var lines = loadout.Split('\n');
        if (line < 0 || line >= lines.Length) return "";
        var lane = lines[line];
        var start = lane.IndexOf("\"Name\":\"", StringComparison.Ordinal);
        if (start < 0) return "";
        // Skips the 8 characters of the "Name":" prefix. A value with no closing quote gives
        // empty.
        start += 8;
        var end = lane.IndexOf('"', start);
        return end >= 0 ? lane.Substring(start, end - start) : "";
    }
}
