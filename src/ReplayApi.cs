/*
 * Gives other mods events for a finished recording and for notes written while recording, plus
 * diagnostic queries on a playing replay that return text. Raise calls each subscriber on its own,
 * so a handler that throws is logged once and the rest still run. ReplayProbe reads the replayer's
 * current track state and the puppeteer to compare, per player slot, what is held against what was
 * recorded. It also changes the followed slot and runs sound tracing, which collects between
 * TraceStart and TraceStop.
 */
namespace ForgeReplay;

using BepInEx.Unity.IL2CPP.Hook;
using GameData;
using HarmonyLib;
using ForgeCore;

using Vector3 = UnityEngine.Vector3;

public sealed record RecordingInfo(string Path, string RundownName, string LevelCode,
    Outcome Outcome, uint DurationMs, bool Complete, bool Starred);

public sealed record ReplayNote(uint TimeMs, string ModId, string Kind, string Payload, bool Mark);

/// <summary>Events other mods can subscribe to: a finished recording, and notes written while recording.</summary>
public static class ReplayEvents
{
    public static event Action<RecordingInfo>? RecordingFinished;

    public static event Action<ReplayNote>? OnNote;

    internal static void Finished(RecordingInfo info) => Raise(RecordingFinished, info);

    /// <summary>
    /// A name or level code that cannot be found becomes an empty string, so the record's text
    /// fields are never null.
    /// </summary>
    internal static RecordingInfo Info(ReplayEntry e) => new(
        e.Path, RundownNames.Name(e) ?? "", RundownNames.Code(e) ?? "",
        e.Outcome, e.DurationMs, e.Complete, e.Starred);

    internal static void Noted(ReplayNote note) => Raise(OnNote, note);

    static void Raise<T>(Action<T>? handlers, T value)
    {
        if (handlers is null) return;
        // Each subscriber is invoked separately inside its own try, so one failing handler does
        // not keep later ones from running.
        foreach (var handler in handlers.GetInvocationList().Cast<Action<T>>())
            try { handler(value); }
            catch (Exception e) { Plugin.Logger.ErrorOnce("ForgeReplay event handler failed: " + e); }
    }
}

/// <summary>Diagnostic queries against a playing replay.</summary>
public static class ReplayProbe
{
    public static string Held()
    {
        var state = Replayer.Track?.State;
        if (state is null) return "no replay";
        var rows = new List<string>();
        for (int slot = 0; slot < 4; slot++)
        {
            // An absent slot gets a row with only its slot number and present set to false.
            if (state.Poses[slot].Present == false)
            {
                rows.Add($"{{\"slot\":{slot},\"present\":false}}");
                continue;
            }
            int recordedWield = -1;
            if (state.PlayerStatus[slot] is { } status)
            {
                var reader = new PayloadReader(status);
                // The first two unsigned values of the status payload are skipped, and the third
                // is read as the recorded wield slot; with no status payload it stays -1.
                reader.U(); reader.U();
                recordedWield = (int)reader.U();
            }
            int asked = Puppeteer.WieldedOf(slot);
            string recordedLine = Recorded.GearLineOf(Recorded.LoadoutOf(slot), asked);
            // With no recorded gear line the expected id is 0, which itemOk below counts as a
            // match.
            uint expectedId = recordedLine.Length > 0
                ? (uint)new global::Gear.GearIDRange(recordedLine).GetCompID(global::Gear.eGearComponent.PublicGearIDReplacement)
                : 0;
            var held = Puppeteer.StandInOf(slot);
            string body, item = "";
            int heldSlot = -1; uint heldId = 0;
            if (held is not null)
            {
                body = held.Visible ? "stand-in" : "stand-in hidden";
                heldSlot = held.HeldSlot; item = held.HeldName; heldId = held.HeldId;
            }
            else body = "none";
            // This counts as a match when there is no recorded wield, when the slots are equal, or
            // when the recorded value is outside 1 to 3 and is not 10; for example, a recorded 5
            // passes whatever was asked.
            bool askedMatchesRecording = recordedWield < 0 || asked == recordedWield
                || recordedWield is not (>= 1 and <= 3 or 10);
            rows.Add($"{{\"slot\":{slot},\"body\":\"{body}\",\"recordedWield\":{recordedWield},\"asked\":{asked},"
                + $"\"heldSlot\":{heldSlot},\"slotOk\":{(heldSlot == asked ? "true" : "false")},"
                + $"\"askedMatchesRecording\":{(askedMatchesRecording ? "true" : "false")},"
                + $"\"expectedItemId\":{expectedId},\"heldItemId\":{heldId},"
                + $"\"itemOk\":{(expectedId == 0 || expectedId == heldId ? "true" : "false")},"
                + $"\"item\":\"{item.Replace("\"", "'")}\"}}");
        }
        return "[" + string.Join(",", rows) + "]";
    }

    public static string Watch(int slot)
    {
        // The mask keeps the slot in 0 to 3; for example, 5 becomes 1 and -1 becomes 3.
        Replayer.Follow = slot & 3;
        return ReplayControl.State();
    }

    public static string TraceStart()
    {
        ReplaySounds.Trace = [];
        return "tracing";
    }

    /// <summary>Stops tracing and reports what fired: name, when, and whether it was replayed.</summary>
    public static string TraceStop()
    {
        var trace = ReplaySounds.Trace;
        // Tracing is turned off before the report is built, so a second call returns "not
        // tracing".
        ReplaySounds.Trace = null;
        if (trace is null) return "not tracing";
        var names = new Dictionary<uint, string>();
        // When several event fields share one id, TryAdd keeps the first name found.
        foreach (var field in typeof(AK.EVENTS).GetFields(
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            if (field.FieldType == typeof(uint) && field.GetValue(null) is uint id)
                names.TryAdd(id, field.Name);
        var text = new System.Text.StringBuilder();
        // Times are relative to the first entry; for example, entries at 12.5 and 13.25 seconds
        // print as 0.000 and 0.750. An id with no matching name prints as "#" followed by its
        // number.
        float t0 = trace.Count > 0 ? trace[0].Seconds : 0f;
        foreach (var (when, id, replayed) in trace)
            text.Append((when - t0).ToString("0.000")).Append(' ')
                .Append(names.TryGetValue(id, out var name) ? name : "#" + id)
                .Append(' ').Append(replayed ? "replay" : "game").Append('\n');
        return text.ToString();
    }
}
