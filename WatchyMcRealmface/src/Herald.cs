/*
 * Compares each poll's servers against what was remembered for the same name on the last poll, and
 * returns notes for the changes worth telling the player. Look is called once per poll on the same
 * instance, since _seen carries state between calls. Two flags stop repeats: Warned for a coming
 * restart that was already announced, and Going for a stop or restart that was already announced.
 * Both are cleared when the server is seen active again. SelfTest runs scripted poll sequences
 * through a fresh instance each, writes PASS or FAIL lines to a file and returns 0 only if every
 * check passes.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace WatchyMcRealmface;

/// <summary>
/// Watches the servers between polls and says what changed: a restart coming, a restart under way,
/// a restart done, a server stopped. Kept between polls as it is.
///
/// It says nothing about a server the first time it sees it. The first poll of a session finds servers already
/// counting down, with nothing said about them. That is not news, and the player did not ask for it.
/// </summary>
internal sealed class Herald
{
    /// <summary>
    /// Memory of one server as of the previous poll.
    /// </summary>
    private sealed class Seen
    {
        public string State = "";
        /// <summary>
        /// Uptime in hours, and null when the server gives none. A drop in this value between two
        /// active polls is how a restart too quick to catch is spotted.
        /// </summary>
        public double? UpH;
        public bool Warned;
        public bool Going;
    }

    /// <summary>
    /// Keyed by server name. Entries are never removed, so a server that drops out of the list and
    /// comes back is treated as known.
    /// </summary>
    private readonly Dictionary<string, Seen> _seen = new();

    public List<Note> Look(IEnumerable<Server> servers)
    {
        var notes = new List<Note>();
        foreach (var server in servers)
        {
            // before is null only when known is false, and that case leaves the loop early, so the
            // later before! uses always have a value.
            bool known = _seen.TryGetValue(server.Name, out Seen? before);
            // Flags carry over from the last poll unless a step below changes them, while State
            // and UpH come from this poll.
            var now = new Seen { State = server.State, UpH = server.UpH, Warned = before?.Warned ?? false, Going = before?.Going ?? false };

            bool active = server.State == "active";

            // A planned restart or shutdown, asked by the admin, with a number of minutes in it.
            bool planned = active && server.RestartInMin is not null;
            // A "due" verdict counts only while the hall is empty and its timer runs, so "due
            // (...), 2 player(s) online" is not a countdown.
            bool readyCountdown = active && (server.Verdict.StartsWith("ready") || (server.Verdict.StartsWith("due") && server.Verdict.Contains("empty for")));
            // Something that was up before and is up again now with a lower uptime restarted
            // between those two polls, even when no "deactivating" was caught in between.
            bool boundary = active && known && before!.State == "active" &&
                            before.UpH is double was && server.UpH is double isNow && isNow + 0.02 < was;

            if (!known)
            {
                // Marking a countdown already under way as warned keeps the next poll from
                // announcing it.
                now.Warned = planned || readyCountdown;
                _seen[server.Name] = now;
                continue;
            }

            // Announces a countdown once. Warned stays true until the countdown ends or the server
            // comes back up.
            if ((planned || readyCountdown) && !now.Warned)
            {
                now.Warned = true;
                // For "empty for 3 of 30 min" the groups are 3 and 30, giving 30 - 3 = 27 minutes.
                // Math.Max keeps it at 1 or more.
                Match m = Countdown.Match(server.Verdict);
                // Chosen in order: planned minutes, then a ready verdict, then the parsed
                // countdown, then a fallback when the verdict has no numbers.
                string whenTxt = planned
                    ? $"in about {Math.Max(1, server.RestartInMin!.Value)} min. Players on it are being warned in game"
                    : server.Verdict.StartsWith("ready") ? "as soon as its turn comes"
                    : m.Success ? $"in about {Math.Max(1, int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) - int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture))} min, if the hall stays empty"
                    : "once the hall has been empty long enough";
                // A planned shutdown gets its own wording, and whenTxt is not used for it.
                if (planned && server.Plan == "shutdown")
                    notes.Add(new Note($"{server.Name} will shut down",
                        $"A shutdown was asked for, in about {Math.Max(1, server.RestartInMin!.Value)} min. Players on it are being warned in game.", false));
                else
                    notes.Add(new Note($"{server.Name} will restart soon",
                        planned
                            ? "A restart is planned. It restarts " + whenTxt + "."
                            : "Its hall is empty and a restart is due. It restarts " + whenTxt + ".", false));
            }
            else if (!(planned || readyCountdown) && active && !server.Verdict.StartsWith("restart"))
            {
                // Rearms only for an active server whose verdict is not a restart under way, so a
                // "restarting" verdict keeps the warning spent.
                now.Warned = false;   // a player joined, left and came back, or the timer stopped: warn again
            }

            // Going keeps a restart from being announced again when the server passes through
            // deactivating and then activating on later polls.
            if (!now.Going)
            {
                if ((server.State is "deactivating" or "activating") ||
                    server.Verdict.StartsWith("restarting") || server.Verdict.StartsWith("shutting down"))
                {
                    now.Going = true;
                    notes.Add(server.Plan == "shutdown"
                        ? new Note($"{server.Name} is shutting down", "The world is being saved. The server stays down until it is started on its own machine.", false)
                        : new Note($"{server.Name} is restarting", "The world is being saved and the server started again.", false));
                }
                else if (before!.State == "active" && server.State is "inactive" or "failed")
                {
                    now.Going = true;   // stopped by hand, or the restart had already failed and given up
                    notes.Add(new Note($"{server.Name} has stopped",
                        server.State == "failed" ? "The server failed and is not running." : "The server is not running.", true));
                }
            }
            // Only speak of a restart that did not come back once a restart had started.
            else if (now.Going && server.State == "failed" && before!.State is "deactivating" or "activating")
            {
                // Fires only when the previous poll caught the server mid-restart. A later failed
                // poll has before.State "failed", so this says nothing more.
                notes.Add(new Note($"{server.Name} did not come back", "The restart failed: the server is not running.", true));
            }

            // Fires on a return to active, or when boundary shows the uptime fell by more than
            // 0.02 h between two active polls, for example from 8.0 to 0.05.
            if (active && (before!.State != "active" || boundary))
            {
                // "Back up" follows a stop or restart that was seen. "Restarted" covers a restart
                // spotted only through the uptime drop.
                notes.Add(before.Going || before.State != "active"
                    ? new Note($"{server.Name} is back up", "The restart is complete. The world may take a minute to load before you can join.", false)
                    : new Note($"{server.Name} restarted", "It restarted and is running again. The world may take a minute to load.", false));
                // Clearing both flags lets the next countdown and the next stop be announced.
                now.Going = false;
                now.Warned = false;
            }

            _seen[server.Name] = now;
        }
        return notes;
    }

    /// <summary>
    /// Bad is true only for notes about a server that is not running.
    /// </summary>
    public record Note(string Title, string Text, bool Bad);

    // -------- self-test --------

    private static readonly Regex Countdown = new(@"empty for (\d+) of (\d+) min");

    /// <summary>
    /// Writes one line per scenario and a summary to outPath. Returns 0 when all scenarios pass,
    /// otherwise 1.
    /// </summary>
    public static int SelfTest(string outPath)
    {
        // Builds a server named "Hall" with fixed remaining fields. Scenarios that need a plan or
        // minutes set them with a with expression.
        Server S(string state, double? up, string verdict) =>
            new("Hall", state, verdict, up, 1.0, 0, null);

        var lines = new List<string>();
        // Each Want entry is a title, optionally followed by "|" and a fragment that the note text
        // must contain.
        var tests = new (string Label, Server[] Polls, string[] Want)[]
        {
            ("quiet running hall: no notes", new[] { S("active", 3.0, "not due"), S("active", 3.01, "not due") }, new string[0]),
            ("countdown starts: one warning, not repeated", new[] { S("active", 12.0, "not due"), S("active", 12.1, "due (up 12.1 h), empty for 3 of 30 min"),
                S("active", 12.2, "due (up 12.2 h), empty for 9 of 30 min") }, new[] { "Hall will restart soon|in about 27 min" }),
            ("already counting down at start-up: not news", new[] { S("active", 12.3, "due (up 12.3 h), empty for 20 of 30 min"),
                S("active", 12.4, "due (up 12.4 h), empty for 26 of 30 min") }, new string[0]),
            ("ready and waiting its turn: warned", new[] { S("active", 12.0, "due (up 12.0 h), 2 player(s) online"),
                S("active", 12.6, "ready (up 12.6 h, empty for 31 min), waiting its turn") }, new[] { "Hall will restart soon|as soon as its turn comes" }),
            ("someone joins, leaves again: warned again", new[] { S("active", 12.0, "due (up 12.0 h), empty for 5 of 30 min"), S("active", 12.1, "due (up 12.1 h), 1 player(s) online"),
                S("active", 12.4, "due (up 12.4 h), empty for 2 of 30 min") }, new[] { "Hall will restart soon" }),
            ("full restart seen: restarting, then back up", new[] { S("active", 12.5, "due (up 12.5 h), empty for 29 of 30 min"), S("deactivating", null, ""),
                S("activating", null, ""), S("active", 0.01, "not due: up 0.0 h of 12 h") },
                new[] { "Hall is restarting", "Hall is back up" }),
            ("restart too quick to see: one 'restarted' note", new[] { S("active", 8.0, "not due"), S("active", 0.05, "not due") }, new[] { "Hall restarted" }),
            ("stopped by hand, then started", new[] { S("active", 4.0, "not due"), S("inactive", null, "not running (inactive): left alone"), S("inactive", null, ""),
                S("active", 0.01, "not due") }, new[] { "Hall has stopped", "Hall is back up" }),
            ("failed restart", new[] { S("active", 12.5, "due"), S("deactivating", null, ""), S("failed", null, "") },
                new[] { "Hall is restarting", "Hall did not come back" }),
            ("planned shutdown: said as a shutdown, twice",
                new[] { S("active", 5.0, "not due"),
                    S("active", 5.1, "planned shutdown at 12:00 (in 5 min): requested by the admin") with { Plan = "shutdown", RestartInMin = 5 },
                    S("deactivating", 5.2, "shutting down now: requested by the admin") with { Plan = "shutdown" } },
                new[] { "Hall will shut down|in about 5 min", "Hall is shutting down|stays down" }),
            ("planned restart with minutes: warned once",
                new[] { S("active", 5.0, "not due"),
                    S("active", 5.1, "planned restart at 12:00 (in 10 min)") with { Plan = "restart", RestartInMin = 10 },
                    S("active", 5.2, "planned restart at 12:00 (in 4 min)") with { Plan = "restart", RestartInMin = 4 } },
                new[] { "Hall will restart soon|in about 10 min" }),
            ("stopped hall stays quiet", new[] { S("inactive", null, ""), S("inactive", null, "") }, new string[0]),
        };

        int pass = 0;
        foreach (var t in tests)
        {
            // A fresh Herald per scenario keeps one scenario's memory out of the next.
            var mine = new Herald(); var notes = new List<Note>();
            // Each poll is a one-server list, and the notes of all polls are gathered in order.
            foreach (var p in t.Polls) notes.AddRange(mine.Look(new[] { p }));
            // The count must match exactly, and the notes are then compared in order.
            bool ok = notes.Count == t.Want.Length;
            for (int i = 0; ok && i < t.Want.Length; i++)
            {
                var parts = t.Want[i].Split('|');
                ok &= notes[i].Title == parts[0] && (parts.Length < 2 || notes[i].Text.Contains(parts[1]));
            }
            pass += ok ? 1 : 0;
            // A failing line lists every note received, title and text, to show what differed.
            lines.Add((ok ? "   PASS  " : "   FAIL  ") + t.Label + (ok ? "" : ": got [" + string.Join("; ", notes.ConvertAll(n => n.Title + " / " + n.Text)) + "]"));
        }
        lines.Add($"RESULT: {(pass == tests.Length ? "PASS" : "FAIL")}, {pass} of {tests.Length} herald checks");
        System.IO.File.WriteAllLines(outPath, lines);
        return pass == tests.Length ? 0 : 1;
    }
}
