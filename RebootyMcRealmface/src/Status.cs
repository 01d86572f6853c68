/*
 * Gathers one reading of the server into a Snapshot and writes it as status.json. Snapshot.Take
 * pulls the realm name, restart state from the Restarter, uptime and memory from Machine and the
 * player list from Roster. StatusFile.Write turns that, plus limits, permitted actions, adjustable
 * settings and the last settings result, into one hand-built JSON object. Strings pass through Q
 * and numbers through N, both culture-invariant, and the text lands through a temporary file that
 * then replaces the old one. Settings must already be bound, since Write reads them directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RebootyMcRealmface
{
    /// <summary>One everyday reading of the host, shared by status.json and the Steam rules.</summary>
    internal sealed class Snapshot
    {
        internal string Name = "";
        internal DateTime AtUtc;
        internal string Verdict = "";
        internal bool Going;
        internal double UpH;
        internal double MemGB;
        internal double PeakGB;
        internal List<Person> People = new List<Person>();
        internal int? RestartInMin;
        internal bool Shutdown;

        /// <summary>
        /// A blank or whitespace-only ServerName counts as unset; without a live ZNet the fallback
        /// is the literal "Valheim".
        /// </summary>
        internal static string RealmName()
        {
            string custom = Settings.ServerName.Value;
            if (!string.IsNullOrWhiteSpace(custom)) return custom;
            return ZNet.instance != null ? ZNet.instance.GetWorldName() : "Valheim";
        }

        /// <summary>
        /// Reads everything at nowUtc; memory readings below 0 are treated by Write as unknown and
        /// left out of the file.
        /// </summary>
        internal static Snapshot Take(Restarter r, DateTime nowUtc)
        {
            return new Snapshot
            {
                AtUtc = nowUtc,
                Name = RealmName(),
                Shutdown = r.Shutdown,
                Verdict = r.Verdict,
                Going = r.Going,
                UpH = Machine.UptimeHours(nowUtc),
                MemGB = Machine.MemoryGB(),
                PeakGB = Machine.PeakMemoryGB(),
                People = Roster.Now(),
                RestartInMin = r.MinutesLeft(nowUtc),
            };
        }
    }

    internal static class StatusFile
    {
        internal static string PathNow { get { return System.IO.Path.Combine(Plugin.Folder, "status.json"); } }

        internal static void Write(Snapshot s)
        {
            StringBuilder b = new StringBuilder(512);
            // The literal Z suffix fits only because AtUtc holds the UTC time passed to Take.
            b.Append("{\"schema\":1,\"at\":").Append(Q(s.AtUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)));
            b.Append(",\"beatSec\":").Append(Settings.StatusIntervalSeconds.Value);
            b.Append(",\"source\":").Append(Q(Plugin.ModName)).Append(",\"version\":").Append(Q(Plugin.ModVersion));
            // watcherAgeSec here and countAgeMin further down are always written as 0.
            b.Append(",\"watcherAgeSec\":0,\"limits\":{");
            List<string> limits = new List<string>();
            // Each limit appears only while the restarter is on and that limit is active;
            // MaxUptimeHours 12, MaxMemoryGB 0, OnlyWhenEmpty on and EmptyMinutes 30 give
            // {"upH":12,"idleMin":30}, and with the restarter off the object is {}.
            if (Settings.RestarterEnabled.Value && Settings.MaxUptimeHours.Value > 0f)
                limits.Add("\"upH\":" + N(Settings.MaxUptimeHours.Value));
            if (Settings.RestarterEnabled.Value && Settings.MaxMemoryGB.Value > 0f)
                limits.Add("\"memGB\":" + N(Settings.MaxMemoryGB.Value));
            if (Settings.RestarterEnabled.Value && Settings.OnlyWhenEmpty.Value)
                limits.Add("\"idleMin\":" + Settings.EmptyMinutes.Value);
            b.Append(string.Join(",", limits.ToArray())).Append("},\"servers\":[{");

            b.Append("\"name\":").Append(Q(s.Name));
            b.Append(",\"state\":").Append(Q(s.Going ? "deactivating" : "active"));
            b.Append(",\"verdict\":").Append(Q(s.Verdict));
            b.Append(",\"upH\":").Append(N(s.UpH));
            if (s.MemGB >= 0d) b.Append(",\"memGB\":").Append(N(s.MemGB));
            if (s.PeakGB >= 0d) b.Append(",\"memPeakGB\":").Append(N(s.PeakGB));
            b.Append(",\"players\":").Append(s.People.Count);
            b.Append(",\"countAgeMin\":0");
            // Names are written only when StatusIncludeNames is on; the player count above is
            // written either way.
            if (Settings.StatusIncludeNames.Value)
            {
                b.Append(",\"who\":[");
                for (int i = 0; i < s.People.Count; i++)
                {
                    if (i > 0) b.Append(',');
                    b.Append("{\"name\":").Append(Q(s.People[i].Name)).Append(",\"platform\":").Append(Q(s.People[i].Platform)).Append('}');
                }
                b.Append(']');
            }
            if (s.RestartInMin.HasValue) b.Append(",\"restartInMin\":").Append(s.RestartInMin.Value);
            // plan tells a viewer whether a pending or running stop is a restart or a shutdown; it
            // is absent when neither is under way.
            if (s.RestartInMin.HasValue || s.Going)
                b.Append(",\"plan\":").Append(Q(s.Shutdown ? "shutdown" : "restart"));
            Control(b);
            b.Append("}]}");
            WriteAtomic(PathNow, b.ToString());
        }

        // How a viewer may act, and every setting it may change.
        private static void Control(StringBuilder j)
        {
            // restart needs only RequestFileEnabled; shutdown and settings each need it plus their
            // own switch, so with it off, can is an empty array.
            bool asked = Settings.RequestFileEnabled.Value;
            List<string> can = new List<string>();
            if (asked) can.Add(Q("restart"));
            if (asked && Settings.ShutdownRequestEnabled.Value) can.Add(Q("shutdown"));
            if (asked && Settings.SettingsRequestEnabled.Value) can.Add(Q("settings"));
            j.Append(",\"can\":[").Append(string.Join(",", can.ToArray())).Append("],\"settings\":[");
            bool first = true;
            foreach (Adjust.Dial d in Adjust.Dials)
            {
                j.Append(first ? "{" : ",{");
                first = false;
                // value is always a quoted string taken from Shown, whatever the dial's type; min
                // and max are added only when the dial has them.
                j.Append("\"key\":").Append(Q(d.Key)).Append(",\"type\":").Append(Q(d.Type))
                    .Append(",\"value\":").Append(Q(d.Shown));
                if (d.Min.HasValue) j.Append(",\"min\":").Append(N(d.Min.Value));
                if (d.Max.HasValue) j.Append(",\"max\":").Append(N(d.Max.Value));
                j.Append(",\"help\":").Append(Q(d.Entry.Description.Description)).Append('}');
            }
            j.Append(']');
            // The outcome of the most recent settings request, if there is one, lets a viewer
            // match its request id with what was changed and what was refused.
            Adjust.Result last = Adjust.Last;
            if (last != null)
            {
                j.Append(",\"settingsResult\":{\"id\":").Append(Q(last.Id))
                    .Append(",\"at\":").Append(Q(last.AtUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)))
                    .Append(",\"ok\":").Append(last.Ok ? "true" : "false")
                    .Append(",\"changed\":[").Append(string.Join(",", last.Changed.ConvertAll(Q).ToArray())).Append("]")
                    .Append(",\"refused\":[").Append(string.Join(",", last.Refused.ConvertAll(Q).ToArray())).Append("]}");
            }
        }

        /// <summary>
        /// Rounds to two places and drops trailing zeros, e.g. 3.14159 gives 3.14 and 12.0 gives
        /// 12; the invariant culture keeps a dot as the decimal mark.
        /// </summary>
        private static string N(double v) { return Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture); }

        internal static string Q(string s)
        {
            StringBuilder b = new StringBuilder((s ?? "").Length + 2).Append('"');
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c == '"') { b.Append("\\\""); continue; }
                if (c == '\\') { b.Append("\\\\"); continue; }
                if (c < 0x20 || c == 0x2028 || c == 0x2029) { b.Append("\\u").Append(((int)c).ToString("x4")); continue; }
                b.Append(c);
            }
            return b.Append('"').ToString();
        }

        /// <summary>
        /// Writes path.tmp as UTF-8 without a byte order mark, then swaps it in with File.Replace,
        /// or with File.Move when no file exists yet.
        /// </summary>
        private static void WriteAtomic(string path, string text)
        {
            string temp = path + ".tmp";
            System.IO.File.WriteAllText(temp, text, new UTF8Encoding(false));
            try
            {
                if (System.IO.File.Exists(path)) System.IO.File.Replace(temp, path, null);
                else System.IO.File.Move(temp, path);
            }
            catch (Exception)
            {
                // If the swap throws, the old file is deleted and the temp file moved into its
                // place; an error at this step is not caught.
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                System.IO.File.Move(temp, path);
            }
        }
    }
}
