/*
 * Writes a finished run analysis as one "report" JSON object on a writer the caller supplies.
 * Write reads the analysis's report and the run footer, then writes sections in a fixed order:
 * friendly fire, downs, weapons, enemies, resources, tension, zones, waves, session, deployables,
 * curves, and finally recording when the footer carries recording health. Local helpers reuse the
 * same writer to turn per-slot data into four-entry arrays, so every section lands inside the one
 * open object. When the analysis has no report, only the skipped-event count is written.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace ForgeReplay
{
    internal static class ReportJson
    {
        /// <summary>
        /// The writer must already be inside an open JSON object, because the report is added as a
        /// named property; Utf8JsonWriter with validation on throws when a property name is written
        /// elsewhere.
        /// </summary>
        internal static void Write(Utf8JsonWriter json, Analysis analysis, RunSummary footer)
        {
            var r = analysis.Report;
            json.WriteStartObject("report");
            // The skipped count is written before the null check, so even an empty report object
            // still carries it.
            json.WriteNumber("skippedEvents", analysis.Report?.SkippedEvents ?? 0);
            // The early return closes "report" itself, because the closing call at the end of the
            // method is never reached on this path.
            if (r == null) { json.WriteEndObject(); return; }

            json.WriteStartObject("friendlyFire");
            json.WriteBoolean("known", r.FriendlyFireKnown);
            // The outer array is indexed by attacker and each inner array by victim, but
            // FriendlyDamage is stored victim first, so the indices are swapped on read: row 2,
            // column 0 is FriendlyDamage[0, 2], damage slot 2 did to slot 0.
            json.WriteStartArray("damageByAttackerThenVictim");
            for (int attacker = 0; attacker < 4; attacker++)
            {
                json.WriteStartArray();
                for (int victim = 0; victim < 4; victim++) json.WriteNumberValue(Math.Round(r.FriendlyDamage[victim, attacker], 1));
                json.WriteEndArray();
            }
            json.WriteEndArray();
            // Always writes exactly four values, one for each slot 0 to 3, so callers must supply
            // arrays with at least four entries; integer sources widen to double through the Func.
            void playerArray(string name, Func<int, double> value)
            {
                json.WriteStartArray(name);
                for (int i = 0; i < 4; i++) json.WriteNumberValue(value(i));
                json.WriteEndArray();
            }
            playerArray("raysThatHitAPlayer", s => r.FriendlyShots[s]);
            json.WriteStartArray("takenKnown");
            // Written with its own loop because playerArray only takes numbers, not booleans.
            for (int i = 0; i < 4; i++) json.WriteBooleanValue(r.HurtKnown[i]);
            json.WriteEndArray();
            json.WriteEndObject();

            json.WriteStartObject("downs");
            json.WriteNumber("teamDownMs", r.TeamDownMs);
            playerArray("downMs", s => r.DownMsOf[s]);
            playerArray("rescued", s => r.RescuedOf[s]);
            // Zero when the slot was never rescued, which keeps the division from running on a
            // zero count; for example, 9000 ms over 2 rescues gives 4500.
            playerArray("meanRescueMs", s => r.RescuedOf[s] == 0 ? 0 : r.RescueMsOf[s] / r.RescuedOf[s]);
            json.WriteStartArray("list");
            // Downs keep their list order, and attacker and reviver slots are written exactly as
            // stored, with no mapping.
            foreach (var down in r.Downs)
            {
                json.WriteStartObject();
                json.WriteNumber("ms", down.TimeMs);
                json.WriteNumber("slot", down.Slot);
                json.WriteString("cause", down.Cause.ToString());
                json.WriteNumber("grab", down.Grab);
                json.WriteNumber("enemy", down.EnemyDataId);
                json.WriteNumber("attackerSlot", down.Attacker);
                json.WriteNumber("downMs", down.DownMs);
                json.WriteBoolean("rescued", down.Rescued);
                json.WriteNumber("reviverSlot", down.Reviver);
                json.WriteBoolean("estimated", down.Estimated);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteEndObject();

            json.WriteStartArray("weapons");
            // The dictionary keys are not written; rows are grouped by slot, and within a slot the
            // highest damage comes first.
            foreach (var w in r.Weapons.Values.OrderBy(w => w.Slot).ThenByDescending(w => w.Damage))
            {
                json.WriteStartObject();
                json.WriteNumber("slot", w.Slot);
                json.WriteNumber("wielded", w.Wielded);
                json.WriteNumber("shots", w.Shots);
                json.WriteNumber("hits", w.Hits);
                json.WriteNumber("weak", w.Weak);
                json.WriteNumber("backstabs", w.Backstabs);
                json.WriteNumber("damage", Math.Round(w.Damage, 1));
                json.WriteNumber("kills", w.Kills);
                // Writes null rather than zero when aim is unknown, so readers can tell "no aimed
                // shots" from "not measured".
                if (w.AimKnown) json.WriteNumber("aimedShots", w.AimedShots); else json.WriteNull("aimedShots");
                json.WriteBoolean("estimated", w.Estimated);
                json.WriteEndObject();
            }
            json.WriteEndArray();

            json.WriteStartArray("enemies");
            // Order comes from EnemyTypes(); meanKillSeconds is TtkMs / TtkCount / 1000, so 9000
            // ms over 3 kills gives 3.0, and it is 0 when no kill time was counted.
            foreach (var e in r.EnemyTypes())
            {
                json.WriteStartObject();
                json.WriteNumber("enemy", e.DataId);
                json.WriteNumber("appeared", e.Appeared);
                json.WriteNumber("killed", e.Killed);
                json.WriteNumber("escaped", e.Escaped);
                json.WriteNumber("meanKillSeconds", Math.Round(e.MeanTtkSeconds, 1));
                json.WriteNumber("meanDistanceMetres", Math.Round(e.MeanDistance, 1));
                json.WriteNumber("healthTaken", Math.Round(e.HealthTaken, 1));
                json.WriteNumber("overkillWasted", Math.Round(e.Overkill, 1));
                json.WriteEndObject();
            }
            json.WriteEndArray();

            json.WriteStartObject("resources");
            // Writes four slot rows of three columns each, so every matrix passed in must be at
            // least 4 by 3 or indexing throws.
            void matrix(string name, int[,] values)
            {
                json.WriteStartArray(name);
                for (int s = 0; s < 4; s++)
                {
                    json.WriteStartArray();
                    for (int pool = 0; pool < 3; pool++) json.WriteNumberValue(values[s, pool]);
                    json.WriteEndArray();
                }
                json.WriteEndArray();
            }
            matrix("ammoUsedPerPool", r.AmmoUsed);
            matrix("ammoGainedPerPool", r.AmmoGained);
            playerArray("ammoPickups", s => r.AmmoPickups[s]);
            matrix("suppliesGivenPerKind", r.Gave);
            matrix("suppliesGotPerKind", r.Got);
            // Math.Round rounds to even at a midpoint, so a share of 0.125 is written as 0.12 and
            // 0.4567 as 0.46.
            playerArray("healedShareOfFullHealthEstimated", s => Math.Round(r.HealedShare[s], 2));
            playerArray("ammoRestoredEstimated", s => r.AmmoRestored[s]);
            playerArray("infectionClearedEstimated", s => Math.Round(r.InfectionCleared[s], 1));
            playerArray("packPickups", s => r.PackPickupsBy[s]);
            playerArray("boxesOpenedEstimated", s => r.BoxesBy[s]);
            // Counts the boxes whose third tuple item is below zero; these are not included in any
            // slot's boxesOpenedEstimated.
            json.WriteNumber("boxesOpenedByNobody", r.BoxesOpened.Count(b => b.Item3 < 0));
            json.WriteEndObject();

            json.WriteStartObject("tension");
            json.WriteNumber("peak", r.PeakTension);
            json.WriteNumber("peakMs", r.PeakTensionMs);
            // The tension values are written unchanged and in stored order, with no times
            // attached, so a value's position in the array is its only index.
            json.WriteStartArray("huntersPerSecond"); foreach (var v in r.Tension) json.WriteNumberValue(v); json.WriteEndArray();
            json.WriteEndObject();

            json.WriteStartObject("zones");
            json.WriteStartArray("list");
            // Zones are sorted by first entry time; doorOpenedBySlotEstimated is -1 when OpenedBy
            // was never set, since the field starts at -1.
            foreach (var z in r.Zones.Values.OrderBy(z => z.FirstMs))
            {
                json.WriteStartObject();
                json.WriteNumber("dimension", z.Dimension);
                json.WriteNumber("layer", z.Layer);
                json.WriteNumber("zone", z.Zone);
                json.WriteNumber("firstMs", z.FirstMs);
                json.WriteNumber("firstSlot", z.FirstSlot);
                json.WriteNumber("stayMs", z.StayMs);
                json.WriteNumber("doorOpenedBySlotEstimated", z.OpenedBy);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteStartArray("scans");
            foreach (var scan in r.Scans)
            {
                json.WriteStartObject();
                json.WriteNumber("fromMs", scan.FromMs);
                json.WriteNumber("doneMs", scan.DoneMs);
                json.WriteNumber("slotsSeenInside", scan.Slots);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteStartArray("terminals");
            foreach (var terminal in r.TerminalSpans)
            {
                json.WriteStartObject();
                json.WriteNumber("slot", terminal.Slot);
                json.WriteNumber("fromMs", terminal.FromMs);
                json.WriteNumber("toMs", terminal.ToMs);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteStartArray("objectives");
            foreach (var objective in r.ObjectiveSpans)
            {
                json.WriteStartObject();
                json.WriteNumber("layer", objective.Layer);
                json.WriteNumber("fromMs", objective.FromMs);
                json.WriteNumber("toMs", objective.ToMs);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteEndObject();

            json.WriteStartArray("waves");
            foreach (var wave in r.Waves)
            {
                json.WriteStartObject();
                json.WriteNumber("startMs", wave.StartMs);
                json.WriteNumber("endMs", wave.EndMs);
                // Ended is written next to endMs so that readers can check it before relying on
                // endMs.
                json.WriteBoolean("endRecorded", wave.Ended);
                json.WriteNumber("wave", wave.WaveId);
                json.WriteNumber("spawned", wave.Spawned);
                json.WriteNumber("killedDuring", wave.Killed);
                json.WriteNumber("playerDamage", Math.Round(wave.DamageTaken, 1));
                json.WriteNumber("downs", wave.Downs);
                json.WriteEndObject();
            }
            json.WriteEndArray();

            json.WriteStartArray("session");
            // Kind is written as its enum name, such as "CheckpointReached", not as a number.
            foreach (var line in r.Session) { json.WriteStartObject(); json.WriteNumber("ms", line.TimeMs); json.WriteString("kind", line.Kind.ToString()); json.WriteNumber("slot", line.Slot); json.WriteEndObject(); }
            json.WriteEndArray();

            json.WriteStartObject("deployables");
            playerArray("sentriesPlaced", s => r.SentriesPlaced[s]);
            playerArray("minesPlaced", s => r.MinesPlaced[s]);
            playerArray("foamFired", s => r.FoamFired[s]);
            playerArray("sentryDamageEstimated", s => Math.Round(r.SentryDamage[s], 1));
            playerArray("sentryKillsEstimated", s => r.SentryKills[s]);
            json.WriteEndObject();

            json.WriteStartObject("curves");
            // One array per series, each a list of [time, value] pairs; the number of series
            // follows the array's length rather than a fixed four.
            void curve(string name, Series[] series)
            {
                json.WriteStartArray(name);
                foreach (var one in series)
                {
                    json.WriteStartArray();
                    // Each point is a [time, value] pair. Series stores whole-number values (short),
                    // so the cast to int loses nothing.
                    for (int i = 0; i < one.Times.Count; i++) { json.WriteStartArray(); json.WriteNumberValue(one.Times[i]); json.WriteNumberValue((int)one.Values[i]); json.WriteEndArray(); }
                    json.WriteEndArray();
                }
                json.WriteEndArray();
            }
            curve("healthOf127", r.Health);
            curve("infectionPercent", r.Infection);
            curve("staminaPercentRecorderOnly", r.Stamina);
            json.WriteEndObject();

            // The recording section is left out entirely when the footer is null or carries no
            // health data.
            var recording = footer?.Health;
            if (recording != null)
            {
                json.WriteStartObject("recording");
                json.WriteNumber("lostSamples", recording.LostSamples);
                json.WriteNumber("lostEvents", recording.LostEvents);
                json.WriteNumber("hookFailures", recording.HookFailures);
                json.WriteNumber("maxWriteQueue", recording.MaxQueue);
                // Any bin edge above 1e9 is written as -1; this also keeps an infinite top edge
                // out of Utf8JsonWriter, which rejects non-finite numbers.
                json.WriteStartArray("frameBinsUpperMs"); foreach (double edge in RecordingHealth.Edges) json.WriteNumberValue(edge > 1e9 ? -1 : edge); json.WriteEndArray();
                json.WriteStartArray("frameBins"); foreach (int count in recording.Bins) json.WriteNumberValue(count); json.WriteEndArray();
                json.WriteNumber("hitches", recording.Hitches);
                json.WriteStartArray("hitchList");
                // Each hitch tuple is split into its time and frame length, and written as one
                // object per hitch.
                foreach (var (at, frame) in recording.HitchList) { json.WriteStartObject(); json.WriteNumber("ms", at); json.WriteNumber("frameMs", frame); json.WriteEndObject(); }
                json.WriteEndArray();
                json.WriteEndObject();
            }
            // Closes the "report" object opened at the start of the method.
            json.WriteEndObject();
        }
    }
}
