using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace RebootyMcRealmface
{
    // Stops the server for a restart the way Valheim intends: the world is saved,
    // then Application.Quit(ExitCode) lets the script that runs the server start it
    // again on the code. A shutdown quits with 0.
    internal sealed class Restarter
    {
        internal const string RequestFile = "restart-request.txt";
        internal const string CancelFile = "restart-cancel.txt";
        internal const string ShutdownFile = "shutdown-request.txt";

        /// <summary>
        /// A readable one-line state, set on every path through Tick.
        /// </summary>
        internal string Verdict { get; private set; } = "starting";
        internal DateTime? PlannedUtc { get; private set; }
        internal bool Going { get; private set; }

        // What the planned stop is: a restart (exit code set), or a shutdown
        // (exit code 0).
        internal bool Shutdown { get; private set; }

        private string _reason = "";
        /// <summary>
        /// Warning points already sent for the current plan. Plan clears it, so each point is sent
        /// once per plan.
        /// </summary>
        private readonly HashSet<int> _warned = new HashSet<int>();
        /// <summary>
        /// UTC instants of daily restarts already planned. A cancelled daily slot is not planned
        /// again. One entry is added per daily plan for the life of the process.
        /// </summary>
        private readonly HashSet<DateTime> _dailyDone = new HashSet<DateTime>();
        private DateTime? _emptySince;
        private DateTime? _dueSince;

        internal int? MinutesLeft(DateTime nowUtc)
        {
            if (!PlannedUtc.HasValue)
            {
                return null;
            }
            // For example, planned at 10:04:30 and now 10:00:00 gives 4.5, which rounds up to 5.
            // Past the planned time it gives 0, never a negative number.
            return Math.Max(0, (int)Math.Ceiling((PlannedUtc.Value - nowUtc).TotalMinutes));
        }

        internal void Tick(DateTime now)
        {
            // Once a stop has begun, nothing else is read or planned.
            if (Going)
            {
                return;
            }

            // First tick of this process. A shutdown request left over from
            // the last run is thrown away, not acted on.
            if (!_swept)
            {
                _swept = true;
                SweepLeftovers();
                if (Settings.DiscordOnline.Value)
                {
                    Discord.Say(Words.Post.Online);
                }
            }

            int people = Roster.Now().Count;
            if (people == 0)
            {
                // Keeps the first moment the server was empty. Anyone present resets it.
                _emptySince = _emptySince ?? now;
            }
            else
            {
                _emptySince = null;
            }

            double uptimeHours = Machine.UptimeHours(now);
            double memoryGB = Machine.MemoryGB();
            // Gates the daily restart and the uptime and memory rules. Admin requests ignore it.
            bool pastMinUptime = uptimeHours * 60.0 >= Settings.MinUptimeMinutes.Value;

            // Requests are read before the plan check, so a cancel or a new request counts this
            // tick. A zero-minute request sets Going, hence the check below.
            ReadRequests(now);

            if (Going)
            {
                return;
            }

            if (PlannedUtc.HasValue)
            {
                // While a plan exists, the automatic rules are not looked at again. This also runs
                // when the restarter is off, so requested stops still count down.
                Countdown(now, PlannedUtc.Value, people);
                return;
            }

            if (!Settings.RestarterEnabled.Value)
            {
                _dueSince = null;
                Verdict = "status only: restarter off";
                return;
            }

            // The daily restart.
            int warning = Warnings().FirstOrDefault();
            // warning is the longest configured warning, since Warnings sorts in descending order.
            // It is 0 when none parse.
            if (pastMinUptime)
            {
                DateTime? daily = NextDaily(now);
                // Planning starts once the daily time is within the longest warning. With warnings
                // "15,5,1" and a daily time of 04:00, the plan is made at 03:45.
                if (daily.HasValue && (daily.Value - now).TotalMinutes <= warning)
                {
                    // The slot is marked when planned, not when carried out, so a cancelled daily
                    // restart stays cancelled.
                    _dailyDone.Add(daily.Value);
                    Plan(daily.Value, "daily restart at " + daily.Value.ToLocalTime().ToString("HH:mm"));
                    Countdown(now, daily.Value, people);
                    return;
                }
            }

            // Why a restart is wanted, if it is.
            string wantedBecause = null;
            // Uptime wins over memory as the stated reason. A memory value of -1 never meets a
            // positive limit.
            if (Settings.MaxUptimeHours.Value > 0f && uptimeHours >= Settings.MaxUptimeHours.Value)
            {
                wantedBecause = "up " + uptimeHours.ToString("0.0") + " h";
            }
            else if (Settings.MaxMemoryGB.Value > 0f && memoryGB >= Settings.MaxMemoryGB.Value && uptimeHours >= Settings.MemoryMinUptimeHours.Value)
            {
                wantedBecause = "using " + memoryGB.ToString("0.0") + " GB";
            }

            if (wantedBecause == null || !pastMinUptime)
            {
                _dueSince = null;
                Verdict = NotDue(uptimeHours, memoryGB);
                return;
            }

            // When the wait for an empty server began. It is cleared whenever no restart is
            // wanted.
            _dueSince = _dueSince ?? now;

            if (people == 0)
            {
                // _emptySince was set earlier this tick whenever people is 0.
                double idleFor = (now - _emptySince.Value).TotalMinutes;
                // With OnlyWhenEmpty off, an empty server restarts at once. With it on, the server
                // must have been empty for EmptyMinutes without a break.
                if (!Settings.OnlyWhenEmpty.Value || idleFor >= Settings.EmptyMinutes.Value)
                {
                    Restart(wantedBecause + ", empty for " + idleFor.ToString("0") + " min");
                    return;
                }
                Verdict = "due (" + wantedBecause + "), empty for " + idleFor.ToString("0") + " of " + Settings.EmptyMinutes.Value + " min";
                return;
            }

            // A MaxWaitHours of 0 turns this off, and players then hold the restart off for as
            // long as they stay.
            bool waitedTooLong = Settings.MaxWaitHours.Value > 0f && (now - _dueSince.Value).TotalHours >= Settings.MaxWaitHours.Value;
            if (!Settings.OnlyWhenEmpty.Value || waitedTooLong)
            {
                // With players on, the stop is never immediate. It is a countdown of the longest
                // warning.
                Plan(now.AddMinutes(warning), waitedTooLong
                    ? wantedBecause + ", waited " + Settings.MaxWaitHours.Value.ToString("0.#") + " h for an empty hall"
                    : wantedBecause);
                Countdown(now, PlannedUtc.Value, people);
                return;
            }

            Verdict = "due (" + wantedBecause + "), " + people + " player(s) online";
        }

        private static string NotDue(double up, double mem)
        {
            List<string> parts = new List<string>();
            parts.Add(Settings.MaxUptimeHours.Value > 0f ? "up " + up.ToString("0.0") + " h of " + Settings.MaxUptimeHours.Value.ToString("0.#") + " h" : "up " + up.ToString("0.0") + " h");
            // Unreadable memory (-1) leaves the memory part out.
            if (mem >= 0)
            {
                parts.Add(Settings.MaxMemoryGB.Value > 0f ? "using " + mem.ToString("0.0") + " GB of " + Settings.MaxMemoryGB.Value.ToString("0.#") + " GB" : "using " + mem.ToString("0.0") + " GB");
            }
            return "not due: " + string.Join(", ", parts.ToArray());
        }

        private void Plan(DateTime atUtc, string reason, bool shutdown = false)
        {
            PlannedUtc = atUtc;
            Shutdown = shutdown;
            _reason = reason;
            _warned.Clear();
            Plugin.Log.LogInfo("[Restarter] " + (shutdown ? "shutdown" : "restart") + " planned at " + atUtc.ToLocalTime().ToString("HH:mm:ss") + ": " + reason);
            if (Settings.DiscordStops.Value && Roster.Now().Count > 0) // nobody at it: the status line says it all
            {
                Discord.Say(shutdown ? Words.Post.ShutdownPlanned : Words.Post.RestartPlanned, Discord.When(atUtc));
            }
        }

        private void Countdown(DateTime now, DateTime at, int people)
        {
            double left = (at - now).TotalMinutes;

            // An empty server stops at once, even ahead of the plan. Reaching the planned time
            // stops even with players on.
            if (people == 0 || left <= 0)
            {
                Stop(people == 0 ? _reason + " (nobody online)" : _reason, Shutdown);
                return;
            }

            // Warn at every configured point that has come due and was not
            // sent before; points passed together give a single warning.
            int[] warnings = Warnings();
            // For example, with warnings 15,5,1 and 4.2 minutes left, none sent: 15 and 5 are due,
            // so due is 5.
            int due = warnings.Where(m => left <= m && !_warned.Contains(m)).DefaultIfEmpty(-1).Min();
            if (due > 0)
            {
                // Every point at or above due is marked, so a larger point that was skipped is not
                // sent later.
                foreach (int m in warnings.Where(m => m >= due))
                {
                    _warned.Add(m);
                }
                // The 0.05 absorbs a tick landing just past a whole minute. With due 15 and 10.02
                // minutes left, it says 10, not 11.
                int say = Math.Min(due, Math.Max(1, (int)Math.Ceiling(left - 0.05)));
                Words.Tell(say == 1
                    ? Words.Get(Shutdown ? Words.Key.ShutdownMinute : Words.Key.RestartMinute)
                    : Words.Get(Shutdown ? Words.Key.ShutdownIn : Words.Key.RestartIn, say));
            }

            Verdict = "planned " + (Shutdown ? "shutdown" : "restart") + " at " + at.ToLocalTime().ToString("HH:mm")
                + " (in " + Math.Ceiling(left).ToString("0") + " min): " + _reason;
        }

        private bool _swept;

        // A request flag that outlived the process that was asked.
        private static void SweepLeftovers()
        {
            string shutdownFile = Path.Combine(Plugin.Folder, ShutdownFile);
            string body;
            // TryTake deletes the file, so it is gone before any request reading starts.
            if (File.Exists(shutdownFile) && TryTake(shutdownFile, out body))
            {
                // Nothing was running to stop. Acting on it now would close
                // a server the host restarted by hand the instant it is up.
                Plugin.Log.LogWarning("[Restarter] shutdown-request.txt was there before this start: thrown away, not acted on");
            }
        }

        private void ReadRequests(DateTime now)
        {
            if (!Settings.RequestFileEnabled.Value)
            {
                return;
            }

            string cancelFile = Path.Combine(Plugin.Folder, CancelFile);
            string requestFile = Path.Combine(Plugin.Folder, RequestFile);

            string body;
            // Cancel needs no Arrived check; even an empty file counts. It clears a plan but
            // cannot undo a stop already going.
            if (File.Exists(cancelFile) && TryTake(cancelFile, out body))
            {
                if (PlannedUtc.HasValue)
                {
                    Plugin.Log.LogInfo("[Restarter] planned " + (Shutdown ? "shutdown" : "restart") + " called off by restart-cancel.txt");
                    if (Settings.DiscordStops.Value)
                    {
                        Discord.Say(Words.Post.CalledOff);
                    }
                }
                PlannedUtc = null;
                Shutdown = false;
                _dueSince = now; // still due, but time the wait from here
            }

            // Requested settings are applied here, on the game's own thread,
            // then written back to the config file.
            string settingsFile = Path.Combine(Plugin.Folder, Adjust.RequestFile);
            string stopFile = Path.Combine(Plugin.Folder, ShutdownFile);
            // A control file is not acted on while it is still arriving.
            if (Settings.SettingsRequestEnabled.Value && Arrived(settingsFile) && TryTake(settingsFile, out body))
            {
                // Picks up hand edits first, applies the request, saves once, then publishes so
                // the status shows the new values.
                Plugin.Instance.ChangeSettings(() => Adjust.Apply(body, now));
                Plugin.Instance.Publish();
            }

            // A shutdown wins over a restart asked at the same moment.
            if (Settings.ShutdownRequestEnabled.Value && Arrived(stopFile) && TryTake(stopFile, out body))
            {
                // A restart request present at the same time is deleted unread, whether or not it
                // has finished arriving.
                if (File.Exists(requestFile))
                {
                    TryTake(requestFile, out _);
                }
                // 0 stops at once. Text that is not a number gives the first warning.
                int minutes = Minutes(body);
                if (minutes == 0)
                {
                    Stop("requested by the admin", shutdown: true);
                    return;
                }
                // Replaces any planned restart. The return keeps the restart file from being read
                // this tick.
                Plan(now.AddMinutes(minutes), "requested by the admin", shutdown: true);
                return;
            }

            // A restart request replaces an existing plan, including a planned shutdown, since
            // Plan defaults to a restart.
            if (!Arrived(requestFile) || !TryTake(requestFile, out body))
            {
                return;
            }

            int ahead = Minutes(body);
            if (ahead == 0)
            {
                // Bypasses MinUptimeMinutes and OnlyWhenEmpty.
                Restart("requested by the admin");
                return;
            }
            Plan(now.AddMinutes(ahead), "requested by the admin");
        }

        // A file that has stopped growing, and has been caught that way on
        // the second look. Stamped with its write time as well as its
        // length, so a file written in the same bytes a previous one had
        // is still taken instead of being mistaken for it still arriving.
        private readonly Dictionary<string, KeyValuePair<string, int>> _arriving = new Dictionary<string, KeyValuePair<string, int>>();

        private bool Arrived(string path)
        {
            FileInfo file = new FileInfo(path);
            if (!file.Exists)
            {
                _arriving.Remove(path);
                return false;
            }
            string stamp = file.Length.ToString() + " " + file.LastWriteTimeUtc.Ticks.ToString();
            KeyValuePair<string, int> seen;
            // Counts consecutive ticks with the same stamp; the first sighting is 0. A file with a
            // body is taken on its second sighting, about a second later. An empty file is taken
            // on its sixth.
            int looks = _arriving.TryGetValue(path, out seen) && seen.Key == stamp ? seen.Value + 1 : 0;
            _arriving[path] = new KeyValuePair<string, int>(stamp, looks);
            // An empty file needs more unchanged looks before it is believed
            // than one with a body.
            int calm = file.Length > 0 ? 1 : 5;
            if (looks < calm)
            {
                return false;
            }
            // Removed once taken, so the next file with that name starts its count afresh.
            _arriving.Remove(path);
            return true;
        }

        // A body that is not a number means the first configured warning,
        // so a stray file still gives a countdown instead of stopping the
        // server this tick.
        private static int Minutes(string body)
        {
            int minutes;
            // Clamped to one day: "-5" gives 0, which stops at once, and "5000" gives 1440.
            return int.TryParse(body.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes)
                ? Math.Max(0, Math.Min(minutes, 1440))
                : Warnings().FirstOrDefault();
        }

        private static bool TryTake(string path, out string body)
        {
            body = "";
            try
            {
                body = File.ReadAllText(path);
                File.Delete(path);
                // True only if the file is gone, so a file that cannot be removed is not acted on.
                return !File.Exists(path);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Restarter] cannot take " + Path.GetFileName(path) + ": " + e.Message);
                return false;
            }
        }

        internal static int[] Warnings()
        {
            List<int> parsed = new List<int>();
            foreach (string part in (Settings.WarnMinutes.Value ?? "").Split(','))
            {
                int minutes;
                // Only 1 to 240 minutes are kept; anything else is dropped without a word.
                if (int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes) && minutes > 0 && minutes <= 240)
                {
                    parsed.Add(minutes);
                }
            }
            // "5, 15,5,x,300" gives [15, 5], and element 0 is the longest warning.
            return parsed.Distinct().OrderByDescending(m => m).ToArray();
        }

        // The next configured local time at or after now, in UTC.
        private DateTime? NextDaily(DateTime nowUtc)
        {
            DateTime localNow = nowUtc.ToLocalTime();
            DateTime? best = null;
            foreach (string part in (Settings.DailyTimes.Value ?? "").Split(','))
            {
                TimeSpan at;
                // Accepts "4:00" as well as "04:00".
                if (!TimeSpan.TryParseExact(part.Trim(), new[] { "h\\:mm", "hh\\:mm" }, CultureInfo.InvariantCulture, out at) || at >= TimeSpan.FromDays(1))
                {
                    continue;
                }
                // Today at that time if it is still ahead and was not already
                // done today; otherwise tomorrow. _dailyDone holds the chosen
                // UTC instant, so a time falling back an hour in the autumn
                // DST change resolves to one instant and is kept done, instead
                // of resolving to two and restarting twice in an hour.
                for (int day = 0; day <= 1; day++)
                {
                    DateTime candidate = localNow.Date.AddDays(day).Add(at).ToUniversalTime();
                    if (candidate > nowUtc && !_dailyDone.Contains(candidate))
                    {
                        if (best == null || candidate < best.Value)
                        {
                            best = candidate;
                        }
                        // Only the earliest usable day per time is chosen. Tomorrow is used when
                        // today's instant is past or already done.
                        break;
                    }
                }
            }
            return best;
        }

        internal void Restart(string reason)
        {
            Stop(reason, shutdown: false);
        }

        private void Stop(string reason, bool shutdown)
        {
            // Keeps a second coroutine from starting.
            if (Going)
            {
                return;
            }
            Going = true;
            PlannedUtc = null;
            Shutdown = shutdown;
            Verdict = (shutdown ? "shutting down" : "restarting") + " now: " + reason;
            Plugin.Log.LogInfo("[Restarter] " + (shutdown ? "SHUTTING DOWN" : "RESTARTING") + ": " + reason);

            // Told in the game and, when set, on Discord.
            Words.Tell(Words.Get(shutdown ? Words.Key.Shutdown : Words.Key.Restart));
            if (Settings.DiscordStops.Value)
            {
                Discord.Say(shutdown ? Words.Post.ShutdownNow : Words.Post.Restart);
            }

            // Put it on disk now, so the status shows it during the save below
            // instead of waiting for the next refresh.
            Plugin.Instance.Publish();

            // Runs on the plugin's coroutine so the waits span frames; Stop returns at once.
            Plugin.Instance.StartCoroutine(SaveAndQuit(shutdown));
        }

        private static IEnumerator SaveAndQuit(bool shutdown)
        {
            // Let the warnings reach the players before the server stops.
            yield return new WaitForSecondsRealtime(3f);

            // If the save throws, the quit still goes ahead.
            try
            {
                if (ZNet.instance != null)
                {
                    ZNet.instance.Save(true, false, false);
                    Plugin.Log.LogInfo("[Restarter] world saved");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Restarter] save before quit failed (" + e.Message + "); vanilla's quit saves once more");
            }

            yield return new WaitForSecondsRealtime(1f);

            Discord.Flush(3000);
            // A shutdown exits with code 0, so the host leaves the server down.
            int exitCode = shutdown ? 0 : Settings.ExitCode.Value;
            // An ExitCode setting of 0 makes a restart look like a shutdown to the host.
            Plugin.Log.LogInfo("[Restarter] quitting with exit code " + exitCode + " " + (shutdown ? "for the host to leave the server down" : "for the host to start the server again"));
            Application.Quit(exitCode);
        }
    }
}
