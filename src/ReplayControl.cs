using System;
using System.IO;
using System.Linq;
using System.Text;
using Player;
using SNetwork;
using UnityEngine;
using MVector3 = UnityEngine.Vector3;

namespace ForgeReplay
{
    // Observation and control for a human or an agent (`forge replay …`): what is loaded, state, jumps, views.
    public static class ReplayControl
    {
        public static string List()
        {
            var s = new StringBuilder();
            foreach (ReplayEntry e in ReplayLibrary.List(Plugin.ReplayFolder))
            {
                // Each entry goes on its own line, with no trailing newline.
                if (s.Length > 0)
                    s.Append('\n');
                s.Append(Path.GetFileName(e.Path))
                    .Append(e.Starred ? " starred" : "")
                    .Append(" rundown='").Append(ReplayList.RundownLabel(e))
                    .Append("' level=").Append(RundownNames.Code(e))
                    .Append(" missing='").Append(e.Header == null ? "" : RundownNames.Refusal(e)).Append("'")
                    .Append(e.Header != null ? " playable" : e.ConversionError != null ? " unplayable=conversion" : " unplayable=damaged")
                    .Append(" build=").Append(e.Header?.GameRevision).Append('/').Append(Version.Revision)
                    .Append(e.Complete ? " complete" : " cut-off")
                    .Append(" duration=").Append(e.DurationMs).Append("ms outcome=").Append(e.Outcome);
            }
            // An empty listing names the folder that was searched.
            return s.Length == 0 ? "no recordings in " + Plugin.ReplayFolder : s.ToString();
        }

        public static RecordingInfo[] Recordings()
        {
            return ReplayLibrary.List(Plugin.ReplayFolder)
                .Where(e => e.Header != null)
                .Select(ReplayEvents.Info).ToArray();
        }

        // Open the replay list, or say why it cannot open in the current game state.
        public static string OpenList()
        {
            return ReplayList.Open()
                ? "list open"
                : "the list cannot open now (game state " + GameStateManager.CurrentStateName + ")";
        }

        // `replay list <section> [rundown] [file]`: jump the list to that section, optionally a rundown,
        // optionally a file, and a page.
        public static string ListView(int section = 0, string rundown = "", string file = "", int page = 0)
        {
            ReplayList.Show(section, rundown, file, page);
            return "list section " + section + " rundown '" + rundown + "' page " + page;
        }

        public static string Play(string file = "latest")
        {
            string root = Plugin.ReplayFolder;
            ReplayEntry entry = file == "latest"
                ? ReplayLibrary.List(root).FirstOrDefault(e => e.Header != null)
                : (Path.GetFileName(file) != file ? null
                    : ReplayLibrary.Find(root, Path.Combine(root, file))
                      ?? ReplayLibrary.Find(root, Path.Combine(root, "starred", file)));
            // The entry's own refusal wins, then the still-converting note, and only then a plain
            // no-match.
            if (entry?.Header == null)
                return entry?.Refusal
                    ?? (entry?.Converting == true
                        ? file + " is still converting, try again shortly"
                        : "no playable recording matches " + file);
            ReplayList.Play(entry.Path);
            return "playing " + Path.GetFileName(entry.Path);
        }

        public static string State()
        {
            PlaybackClock c = Replayer.Clock;
            if (!Replayer.Active || c == null)
                return Replayer.Starting || Replayer.Pending != null ? "loading" : "idle";
            // The checks run in this order: preparing, then at end, then playing.
            return (Replayer.Preparing ? "preparing" : c.AtEnd ? "at end" : c.Playing ? "playing" : "paused")
                + " " + c.PositionMs + "/" + c.DurationMs + " ms speed " + c.Speed
                + " view " + ReplayCamera.Mode + " follow " + Replayer.Follow;
        }

        public static string Jump(int ms)
        {
            // Negative times are refused before the cast to uint, where they would wrap to a huge
            // position.
            if (!Replayer.Active || ms < 0)
                return "no replay";
            Replayer.Jump((uint)ms);
            return State();
        }

        // Move the free camera to look at a world point, by a direction and a distance.
        public static string LookAt(float x, float y, float z, float yaw = 0f, float back = 3.5f, float up = 1.5f)
        {
            if (!Replayer.Active)
                return "no replay";
            var at = new MVector3(x, y, z);
            // The camera sits `back` behind the point along the yaw direction and `up` above it,
            // pitched down toward it. With the defaults and yaw 0, a point at (10, 0, 10) puts the
            // camera at (10, 1.5, 6.5) with a pitch of about 23.2 degrees.
            MVector3 dir = Quaternion.Euler(0, yaw, 0) * MVector3.forward;
            ReplayCamera.PlaceFree(at - dir * back + MVector3.up * up, yaw, Mathf.Atan2(up, back) * Mathf.Rad2Deg);
            return State();
        }

        public static string Watch(int slot)
        {
            ReplayCamera.Select(slot);
            return State();
        }

        // Describe one part of what is shown: hands, doors, boxes, tracked objects, pickups, or bodies.
        public static string Inspect(string what = "bodies")
        {
            switch (what)
            {
                case "hands": return Carried.Inspect();
                case "doors": case "boxes": return EventPresenter.Setter?.Inspect(what) ?? "no setter";
                case "tracked": return ShownPlayback.InspectTracked();
                case "pickups": return EventPresenter.Setter?.InspectPickups() ?? "no setter";
            }
            // Any unrecognised value falls back to bodies.
            return Puppeteer.Inspect();
        }

        public static string Pause()
        {
            // Pause and Resume do nothing without a clock but still report the state.
            Replayer.Clock?.Pause();
            return State();
        }

        public static string Resume()
        {
            Replayer.Clock?.Play();
            return State();
        }

        public static string View(string mode)
        {
            if (!Replayer.Active)
                return "no replay";
            ViewMode parsed;
            // Matching ignores case.
            if (!Enum.TryParse(mode, true, out parsed))
                return "no view " + mode + "; one of " + string.Join(", ", Enum.GetNames(typeof(ViewMode)));
            ReplayCamera.SetMode(parsed);
            return State();
        }

        public static string Auto(string mode = "state")
        {
            if (!Replayer.Active)
                return "no replay";
            // The replay's own boost, toggled by key or named.
            if ((mode == "on" || mode == "off") && ReplayScreen.Auto != (mode == "on"))
                ReplayScreen.ToggleAuto();
            return "auto " + (ReplayScreen.Auto ? "on" : "off") + " view " + ReplayCamera.Mode + " follow " + Replayer.Follow
                + (ReplayCamera.Enemy >= 0 ? " enemy " + ReplayCamera.Enemy : "");
        }

        // `replay screen`: shows the named part of the replay's screens.
        public static string Screen(string what) => ReplayScreen.Show(what);

        // `replay highlight [n]` stands the list on its highlight reel.
        public static string HighlightList(int number = 0)
        {
            return ReplayScreen.OpenHighlights(number) + (number > 0 ? " | " + State() : "");
        }

        // `replay assist [what] [on|off|<value>]`: the replay's own fog and brightness assists.
        public static string Assist(string what = "brightness", string value = "state")
        {
            if (!Replayer.Active)
                return "no replay";
            bool on = value == "on";
            switch (what.ToLowerInvariant())
            {
                case "fog":
                    // Values other than on and off leave fog as it is and only report.
                    if (on || value == "off") ReplayAssist.Fog = on;
                    break;
                case "brightness":
                    // The invariant culture reads "0.5" the same on every locale. A number of zero
                    // or below falls through to the on/off checks, so "0" changes nothing. "on"
                    // without a number uses 0.2.
                    if (float.TryParse(value, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float level) && level > 0)
                        ReplayAssist.BrightAt(level);
                    else if (on)
                        ReplayAssist.BrightAt(0.2f);
                    else if (value == "off")
                        ReplayAssist.Bright = false;
                    break;
                default:
                    return "no assist " + what + "; one of fog, brightness";
            }
            return ReplayAssist.State();
        }

        // `replay numbers [on|off]`: the replay's damage numbers.
        public static string DamageNumbers(string mode = "state")
        {
            if (mode == "on" || mode == "off")
                ReplayScreen.NumbersOn = mode == "on";
            return ReplayScreen.NumbersState();
        }

        // `replay film [action]`: the camera's filming pass, handed to the camera.
        public static string Film(string action = "state")
        {
            return ReplayCamera.Film(action);
        }

        // `replay stats-export [file] [reveal]`: the recording's statistics written to a CSV. `file` is a
        // recording's name (as `replay list` shows it); "latest" means the latest readable one.
        public static string ExportStats(string file = "latest", bool reveal = false)
        {
            ReplayEntry entry = ReplayLibrary.List(Plugin.ReplayFolder)
                .FirstOrDefault(e => e.Header != null && (file == "latest" || Path.GetFileName(e.Path) == file));
            return entry == null ? "no readable recording matches " + file
                : ReplayList.ExportStats(entry, reveal);
        }

        // The library's space: read it and optionally set the disk cap at run time. `replay disk [limitMb]`.
        public static string Disk(int limitMb = -1)
        {
            // The default of -1 only reads. Zero and above are stored in the config entry.
            if (limitMb >= 0) Plugin.DiskLimitMb.Value = limitMb;
            var entries = ReplayLibrary.List(Plugin.ReplayFolder);
            return "disk used=" + ReplayLibrary.TotalBytes(Plugin.ReplayFolder) + " bytes"
                + " limit=" + Plugin.DiskLimitMb.Value + " MB keep=" + ReplayLibrary.Keep
                + " listed=" + entries.Count + " starred=" + entries.Count(e => e.Starred);
        }

        // `replay prune`: clean up the library now against the disk cap.
        public static string Prune()
        {
            // The cap is turned from megabytes to bytes in a long, since 4096 MB is 4294967296
            // bytes and would overflow an int. A negative setting counts as a zero cap. Disk()
            // runs after pruning, so the report shows what is left.
            int removed = ReplayLibrary.Prune(Plugin.ReplayFolder,
                System.Math.Max(0, Plugin.DiskLimitMb.Value) * 1048576L);
            return "pruned " + removed + " | " + Disk();
        }

        public static string Exit()
        {
            if (!Replayer.Active)
                return "no replay";
            ReplayScreen.Exit();
            return "leaving the replay";
        }
    }
}
