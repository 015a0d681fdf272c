using ForgeCore;
using Player;
using UnityEngine;

namespace ForgeReplay;

/// <summary>
/// Reads a recorded player's loadout: one line for each of the <see cref="GearSlots"/>,
/// in that order, then the outfit and the look.
///
/// <para>A line past the end reads as empty, so an older recording without the extra lines
/// still reads as before.</para>
/// </summary>
internal static class Recorded
{
    /// <summary>
    /// The lines a loadout holds before the optional extras: the four gear lines in
    /// <see cref="GearSlots"/> order.
    /// </summary>
    internal const int GearLines = 4;

    /// <summary>
    /// The fourth gear line, which is GearClass in GearSlots order.
    /// </summary>
    internal const int ToolLine = 3;

    /// <summary>
    /// The line of a loadout a wield frame's slot is read from — <c>-1</c> for a slot
    /// the gear lines do not cover.
    /// </summary>
    internal static int LineIndex(int wield)
    {
        // IndexOf gives -1 for a slot not in GearSlots, and callers read that as no line.
        return System.Array.IndexOf(GearSlots, (InventorySlot)wield);
    }

    /// <summary>The gear a loadout says a wield frame's slot is in.</summary>
    internal static string GearLineOf(string loadout, int wield)
    {
        int index = LineIndex(wield);
        return index < 0 ? "" : LineAt(loadout, index);
    }

    internal static string OutfitOf(string loadout)
    {
        return LineAt(loadout, GearLines);
    }

    /// <summary>
    /// The line after the outfit; an older recording has none and reads as empty.
    /// </summary>
    internal static string LookOf(string loadout)
    {
        return LineAt(loadout, GearLines + 1);
    }

    private static string LineAt(string loadout, int index)
    {
        if (!Split.TryGetValue(loadout, out string[] lines))
        {
            // Trim also drops the carriage return of a CRLF line end: "a\r\nb" gives "a" and "b".
            // Each distinct loadout string is kept until Clear.
            Split[loadout] = lines = System.Array.ConvertAll(loadout.Split('\n'),
                static l => l.Trim());
        }

        // A missing line is empty rather than an error; this is what keeps older recordings
        // readable.
        return index < lines.Length ? lines[index] : "";
    }

    /// <summary>
    /// The report's presence lines, or none — see <see cref="Holder"/> and <see cref="Read"/>.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<PresenceLine> Lines =>
        Replayer.Report?.Presence ?? NoLines;

    /// <summary>
    /// Takes what each slot holds from the presence lines up to the clock.
    /// Cheap when nothing has changed: a pass that reads up to the same line as the last
    /// is not done again.
    /// </summary>
    internal static void Read(uint nowMs, System.Collections.Generic.IReadOnlyList<PlayerEntry> recorded)
    {
        int at = ReplayFeed.PresenceUpTo(Lines, nowMs);
        // The same line index as the last pass means the same presence, so Holders stay as they
        // are.
        if (at == _presenceSeen)
        {
            return;
        }

        _presenceSeen = at;
        for (int slot = 0; slot < GearLines; slot++)
        {
            Holders[slot] = ReplayFeed.Holder(slot, nowMs, recorded, Lines, "");
        }
    }

    /// <summary>Forget everything noted — between recordings, nothing is still looked at.</summary>
    internal static void Clear()
    {
        // -1 matches no index, so the next Read always refills Holders.
        _presenceSeen = -1;
        Split.Clear();
    }

    /// <summary>What this slot holds right now, noted by <see cref="Read"/>.</summary>
    internal static SlotHolder Holder(int slot)
    {
        // The & 3 keeps the index in 0..3, so slot 5 reads slot 1.
        return Holders[slot & 3];
    }

    internal static string LoadoutOf(int slot)
    {
        return Holders[slot & 3].Loadout ?? "";
    }

    /// <summary>
    /// A recorded player's ground speed, from where the pose is now and where the next one
    /// is, over the time between them; zero when there is no pose or no next one.
    /// </summary>
    internal static Vector3 Velocity(WorldState state, int entity, uint nowMs)
    {
        ref Pose a = ref state.Poses[entity];
        if (!a.Present || !a.HasNext)
        {
            return Vec.Zero;
        }

        (float x, float z) velocity = PuppetMotion.Velocity(a.X, a.Z, a.NextX, a.NextZ,
            (a.NextMs - a.TimeMs) / 1000f);
        // Y is zero because only ground speed is given.
        return new Vector3(velocity.x, 0, velocity.z);
    }

    /// <summary>The player slots a loadout's lines are read to.</summary>
    internal static readonly InventorySlot[] GearSlots =
    {
        InventorySlot.GearStandard, InventorySlot.GearSpecial,
        InventorySlot.GearMelee, InventorySlot.GearClass,
    };

    /// <summary>Each loadout, split into its trimmed lines once.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, string[]> Split = new();

    /// <summary>What the notes say each slot holds — see <see cref="Read"/>.</summary>
    private static readonly SlotHolder[] Holders = new SlotHolder[4];

    private static int _presenceSeen = -1;
    private static readonly System.Collections.Generic.IReadOnlyList<PresenceLine> NoLines =
        System.Array.Empty<PresenceLine>();
}
