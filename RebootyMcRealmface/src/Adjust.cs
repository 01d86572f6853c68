/*
 * Checks a request body of `Key = value` lines against a fixed list of BepInEx config entries, and
 * writes the new values only when no line was refused. Apply splits the body and looks each key up
 * in Dials. Read converts the text by the entry's type, its acceptable range (via Min and Max) and
 * any Check function. Valid values collect as pending pairs and are written only at the end. The
 * outcome is kept in Last and logged, and it may be posted to Discord, where a `test-discord` line
 * also asks for a test post.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;

namespace RebootyMcRealmface
{
    /// <summary>
    /// Changes settings from a request file of `Key = value` lines.
    ///
    /// Only the settings listed in Dials may be changed this way.
    /// </summary>
    internal static class Adjust
    {
        internal const string RequestFile = "settings-request.txt";
        /// <summary>
        /// Bodies longer than 4096 characters are refused whole, without reading any line.
        /// </summary>
        internal const int MaxChars = 4 * 1024;

        /// <summary>
        /// Filled on the first read of Dials and reused after that.
        /// </summary>
        private static List<Dial> _dials;

        /// <summary>The answer to the last request.</summary>
        internal static Result Last { get; private set; }

        /// <summary>Every setting that may be changed, and how its value is checked.</summary>
        internal static IReadOnlyList<Dial> Dials
        {
            get
            {
                // Entries without Check that are bool, int or float are checked by Read's type
                // branches. The webhook check accepts an empty value, which clears it, or anything
                // UrlOk matches.
                return _dials ?? (_dials = new List<Dial>
                {
                    new Dial { Entry = Settings.RestarterEnabled },
                    new Dial { Entry = Settings.MaxUptimeHours },
                    new Dial { Entry = Settings.MaxMemoryGB },
                    new Dial { Entry = Settings.MemoryMinUptimeHours },
                    new Dial { Entry = Settings.OnlyWhenEmpty },
                    new Dial { Entry = Settings.EmptyMinutes },
                    new Dial { Entry = Settings.MaxWaitHours },
                    new Dial { Entry = Settings.DailyTimes, Check = DailyTimesOk },
                    new Dial { Entry = Settings.WarnMinutes, Check = WarnMinutesOk },
                    new Dial { Entry = Settings.MinUptimeMinutes },
                    new Dial { Entry = Settings.DiscordWebhookUrl, Secret = true,
                               Check = v => v.Length == 0 || Discord.UrlOk(v) ? null : "not a Discord webhook address" },
                    new Dial { Entry = Settings.DiscordStops },
                    new Dial { Entry = Settings.DiscordOnline },
                    new Dial { Entry = Settings.DiscordSettings },
                });
            }
        }

        /// <summary>
        /// Applies a request file.
        /// Everything in it is tried first and only then changed, so a file asking for a set of things gets all of them or none.
        /// </summary>
        internal static void Apply(string body, DateTime now)
        {
            Result answer = new Result { AtUtc = now };
            List<KeyValuePair<Dial, object>> pending = new List<KeyValuePair<Dial, object>>();
            bool test = false;

            if (body.Length > MaxChars)
            {
                answer.Refused.Add("the request is longer than " + MaxChars + " characters");
            }
            else
            {
                string[] lines = body.Split('\n');
                foreach (string raw in lines)
                {
                    // Trim also drops the '\r' left by CRLF files, then a byte order mark at the
                    // start of the first line.
                    string line = raw.Trim().TrimStart('\uFEFF');
                    if (line.Length == 0 || line[0] == '#') continue;

                    // Only the first '=' splits, so "A = b=c" gives key "A" and value "b=c". A
                    // line without '=' or starting with it is refused.
                    int at = line.IndexOf('=');
                    string key = at > 0 ? line.Substring(0, at).Trim() : line;
                    string value = at > 0 ? line.Substring(at + 1).Trim() : "";

                    // The key is caller text, so it passes through Safe before being echoed. Keys
                    // refused after the Dials lookup matched a Dial and are echoed as written.
                    if (at <= 0) { answer.Refused.Add(Safe(key) + ": not 'Key = value'"); continue; }
                    // If id is given twice, the last one wins; it never counts as a setting.
                    if (key == "id") { answer.Id = Safe(value); continue; }

                    // Posts a test message instead of changing a setting.
                    if (key == "test-discord") { test = value == "true"; continue; }

                    // Matching is case-sensitive, so "maxuptimehours" is not found.
                    Dial dial = Dials.FirstOrDefault(x => x.Key == key);
                    if (dial == null) { answer.Refused.Add(Safe(key) + ": not a setting that can be changed from outside"); continue; }
                    // A repeated setting is refused rather than letting the last one win.
                    if (pending.Any(t => t.Key == dial)) { answer.Refused.Add(key + ": given twice"); continue; }

                    string reason = Read(dial, value, out object wanted);
                    if (reason != null) { answer.Refused.Add(key + ": " + reason); continue; }
                    pending.Add(new KeyValuePair<Dial, object>(dial, wanted));
                }
            }

            // A body of only comments, blank lines and id is refused; a test request alone is
            // enough.
            if (pending.Count == 0 && !test && answer.Refused.Count == 0)
                answer.Refused.Add("the request holds no setting");

            // One refusal anywhere cancels every pending change, including the valid ones.
            if (answer.Refused.Count == 0)
            {
                foreach (KeyValuePair<Dial, object> one in pending)
                {
                    // Taken before the write so the log can show "was -> now".
                    string was = one.Key.Shown;
                    // Equals compares the boxed values, so setting MaxUptimeHours to its current
                    // value writes nothing and adds no Changed line.
                    if (Equals(one.Key.Entry.BoxedValue, one.Value)) continue;
                    one.Key.Entry.BoxedValue = one.Value;
                    // For a secret only "set" or "cleared" is reported, never the value.
                    answer.Changed.Add(one.Key.Secret
                        ? one.Key.Key + ": " + (one.Key.Shown.Length > 0 ? "set" : "cleared")
                        : one.Key.Key + ": " + Or(was) + " -> " + Or(one.Key.Shown));
                }
            }

            // Ok means nothing was refused, even when nothing changed.
            answer.Ok = answer.Refused.Count == 0;
            Last = answer;
            Plugin.Log.LogInfo(answer.Ok
                ? "[Settings] request " + answer.Id + ": " + (answer.Changed.Count > 0 ? string.Join("; ", answer.Changed) : "nothing to change")
                : "[Settings] request " + answer.Id + " refused, nothing changed: " + string.Join("; ", answer.Refused));

            // Posts only when something actually changed and the DiscordSettings switch is on.
            if (answer.Ok && answer.Changed.Count > 0 && Settings.DiscordSettings.Value)
                // Markdown would swallow the underscore in a setting's name, so it goes in backticks.
                Discord.Say(Words.Post.SettingsChanged, "", string.Join("\n", answer.Changed.Select(c => "`" + c.Replace('`', '\'') + "`")));
            // The test post is queued after any settings post and only for an accepted request.
            if (answer.Ok && test)
                Discord.Say(Words.Post.Test);
        }

        /// <summary>Reads one value according to its setting's type and range.</summary>
        private static string Read(Dial d, string value, out object parsed)
        {
            // A refused value leaves an empty string here.
            parsed = "";
            if (d.Entry.SettingType == typeof(bool))
            {
                // Only lowercase is accepted; "True" is refused.
                if (value != "true" && value != "false") return "true or false";
                parsed = value == "true";
                return null;
            }
            if (d.Entry.SettingType == typeof(int))
            {
                // Only a leading sign is allowed, so "1,000" is refused. With no range, Min and
                // Max are null, the lifted comparisons are false, and any int passes. With a 1 to
                // 168 range, "0" gets "from 1 to 168".
                if (!int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int n)) return "a whole number";
                if (n < d.Min || n > d.Max) return "from " + Text(d.Min) + " to " + Text(d.Max);
                parsed = n;
                return null;
            }
            if (d.Entry.SettingType == typeof(float))
            {
                // Exponents such as "1e3" are refused, and NaN or infinity is refused explicitly.
                if (!float.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out float n)
                    || float.IsNaN(n) || float.IsInfinity(n)) return "a number";
                if (n < d.Min || n > d.Max) return "from " + Text(d.Min) + " to " + Text(d.Max);
                parsed = n;
                return null;
            }
            // Any other type is kept as the trimmed text, with only Check to judge it.
            parsed = value;
            return d.Check == null ? null : d.Check(value);
        }

        private static string DailyTimesOk(string v)
        {
            // Empty means no daily times.
            if (v.Length == 0) return null;
            string[] parts = v.Split(',');
            if (parts.Length > 24) return "24 times at most";
            // Each comma part must be h:mm or hh:mm and below one day, so "4:00, 16:30" passes and
            // "24:00" is refused.
            return parts.All(p => TimeSpan.TryParseExact(p.Trim(), new[] { @"h\:mm", @"hh\:mm" }, CultureInfo.InvariantCulture, out TimeSpan t) && t < TimeSpan.FromDays(1))
                ? null : "times like 04:00,16:00, or empty";
        }

        private static string WarnMinutesOk(string v)
        {
            // With no empty case, "" splits into one empty part that fails to parse, so an empty
            // list is refused. NumberStyles.None also refuses signs.
            string[] parts = v.Split(',');
            if (parts.Length > 12) return "12 warnings at most";
            return parts.All(p => int.TryParse(p.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n >= 1 && n <= 240)
                ? null : "minutes from 1 to 240 like 10,5,1";
        }

        private static string Or(string s) { return s.Length > 0 ? s : "(empty)"; }

        /// <summary>
        /// Uses the invariant culture, so the decimal point is always a dot. A float 1.23456 shows
        /// as "1.235", 2.0 shows as "2", and null shows as "".
        /// </summary>
        internal static string Text(object v)
        {
            switch (v)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("0.###", CultureInfo.InvariantCulture);
                case double f: return f.ToString("0.###", CultureInfo.InvariantCulture);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return v?.ToString() ?? "";
            }
        }

        /// <summary>Keeps at most 40 letters, digits, dashes, underscores and spaces of what the caller wrote.</summary>
        private static string Safe(string s)
        {
            // "Max<Uptime>" becomes "MaxUptime". The output stops after 40 kept characters,
            // however long the input.
            StringBuilder kept = new StringBuilder();
            foreach (char c in s)
            {
                if (kept.Length >= 40) break;
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == ' ') kept.Append(c);
            }
            return kept.ToString();
        }

        /// <summary>A setting that may be changed from a request file.</summary>
        internal sealed class Dial
        {
            internal ConfigEntryBase Entry;
            /// <summary>
            /// Returns null to accept or a reason to refuse. It is reached only for entries that
            /// are not bool, int or float.
            /// </summary>
            internal Func<string, string> Check;

            /// <summary>Never written to the answer, only whether it is set.</summary>
            internal bool Secret;

            /// <summary>
            /// The config definition's key, compared as written with request keys.
            /// </summary>
            internal string Key { get { return Entry.Definition.Key; } }

            /// <summary>
            /// Secret takes precedence over the entry's type.
            /// </summary>
            internal string Type
            {
                get
                {
                    return Secret ? "secret" :
                        Entry.SettingType == typeof(bool) ? "switch" :
                        Entry.SettingType == typeof(int) ? "whole" :
                        Entry.SettingType == typeof(float) ? "number" : "text";
                }
            }

            internal string Shown
            {
                // For a secret, empty or whitespace-only reads as "" and anything else as "set".
                // The cast expects the entry to be a string.
                get { return Secret ? !string.IsNullOrWhiteSpace((string)Entry.BoxedValue) ? "set" : "" : Text(Entry.BoxedValue); }
            }

            /// <summary>
            /// A float range is tried before an int range. No range gives null, which turns off the
            /// range check in Read.
            /// </summary>
            internal double? Min
            {
                get
                {
                    if (Entry.Description.AcceptableValues is AcceptableValueRange<float> s) return s.MinValue;
                    if (Entry.Description.AcceptableValues is AcceptableValueRange<int> i) return i.MinValue;
                    return null;
                }
            }

            internal double? Max
            {
                get
                {
                    if (Entry.Description.AcceptableValues is AcceptableValueRange<float> s) return s.MaxValue;
                    if (Entry.Description.AcceptableValues is AcceptableValueRange<int> i) return i.MaxValue;
                    return null;
                }
            }
        }

        internal sealed class Result
        {
            internal DateTime AtUtc;
            internal string Id = "";
            internal bool Ok;
            /// <summary>
            /// Changed holds one line per written setting, and Refused one reason per refused line;
            /// any refusal means nothing was written.
            /// </summary>
            internal readonly List<string> Changed = new List<string>();
            internal readonly List<string> Refused = new List<string>();
        }
    }
}
