using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RebootyMcRealmface
{
    /// <summary>
    /// Posting to a Discord webhook.
    ///
    /// No library, no Unity network code, only .NET's own Http in a Task.
    /// </summary>
    internal static class Discord
    {
        /// <summary>
        /// A Discord webhook address, optionally for a thread, or a local address.
        /// </summary>
        private static readonly Regex Good = new Regex(
            @"^(https://((ptb|canary)\.)?discord(app)?\.com/api/(v\d{1,2}/)?webhooks/\d{5,25}/[A-Za-z0-9_\-]{10,200}(\?thread_id=\d{5,25})?"
            + @"|http://(127\.0\.0\.1|localhost):\d{1,5}/[A-Za-z0-9_\-/]*)$", RegexOptions.CultureInvariant);

        /// <summary>Does this look like a webhook address at all.</summary>
        internal static bool UrlOk(string url) { return Good.IsMatch(url); }

        /// <summary>One client for the lifetime of the plugin; HttpClient is meant to be reused.</summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private static readonly object Gate = new object();
        /// <summary>
        /// Starts finished, so the first post goes out at once.
        /// </summary>
        private static Task _last = Task.CompletedTask;
        /// <summary>
        /// Reset once the address is valid, so a later bad address is warned about again.
        /// </summary>
        private static bool _warned;

        /// <summary>Whether a valid webhook address is set.</summary>
        internal static bool Configured
        {
            get
            {
                string u = (Settings.DiscordWebhookUrl.Value ?? "").Trim();
                return u.Length > 0 && UrlOk(u);
            }
        }

        /// <summary>A time in Discord's timestamp markup, shown in each reader's own time zone and relative to now.</summary>
        internal static string When(DateTime utc)
        {
            // Whole seconds since the Unix epoch with the fraction dropped: 90.7 seconds after it
            // gives 90. The time passed in must be UTC.
            long seconds = (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            return string.Format(CultureInfo.InvariantCulture, "<t:{0}:t> (<t:{0}:R>)", seconds);
        }

        /// <summary>Sends on one background queue so posts never overlap, but never blocks the caller.</summary>
        internal static void Say(Words.Post post, string time = "", string more = "")
        {
            if (!Configured)
            {
                // Anything set that is not an address at all is worth saying once, so it is not taken for the webhook never firing.
                if (!_warned && !string.IsNullOrWhiteSpace(Settings.DiscordWebhookUrl.Value))
                {
                    _warned = true;
                    Plugin.Log.LogWarning("[Discord] DiscordWebhookUrl is not a Discord webhook address: nothing is posted until it is put right");
                }
                return;
            }
            _warned = false;

            // Only the realm name is escaped. more goes in exactly as the caller wrote it.
            string text = Words.ForDiscord(post, Plain(Snapshot.RealmName()), time);
            if (more.Length > 0) text += "\n" + more;
            // Discord refuses content over 2000 characters, and cutting at 1900 plus the ellipsis
            // stays under that.
            if (text.Length > 1900) text = text.Substring(0, 1900) + "…";
            string url = Settings.DiscordWebhookUrl.Value.Trim();
            // An empty parse list stops @everyone, role and user mentions from pinging anyone.
            string json = "{\"content\":" + StatusFile.Q(text) + ",\"allowed_mentions\":{\"parse\":[]}}";
            // Each send starts only after the previous one has finished, whatever its outcome.
            // Unwrap makes the queue wait for the whole post, not just its start. url and json are
            // fixed here, so a later settings change does not alter a post already queued.
            lock (Gate) _last = _last.ContinueWith(_ => Send(url, json, post), TaskScheduler.Default).Unwrap();
        }

        /// <summary>
        /// Waits briefly for what has been queued to be sent.
        /// </summary>
        internal static void Flush(int milliseconds)
        {
            Task done;
            // Waits only for posts queued before this call.
            lock (Gate) done = _last;
            // Gives up silently after the time given, and queued posts carry on.
            try { done.Wait(milliseconds); } catch (AggregateException) { }
        }

        /// <summary>
        /// Catches everything, timeouts included, so one failed post never breaks the chain behind
        /// it.
        /// </summary>
        private static async Task Send(string url, string json, Words.Post post)
        {
            try
            {
                using (StringContent body = new StringContent(json, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage answer = await Client.PostAsync(url, body).ConfigureAwait(false))
                {
                    // A refused post is logged, not retried.
                    if (answer.IsSuccessStatusCode) Plugin.Log.LogInfo("[Discord] posted: " + post);
                    else Plugin.Log.LogWarning("[Discord] " + post + " refused: " + (int)answer.StatusCode + " " + answer.StatusCode);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Discord] " + post + " could not be sent (" + e.GetBaseException().GetType().Name + ")");
            }
        }

        /// <summary>Escapes the characters Discord would read as markdown or mentions.</summary>
        private static string Plain(string s)
        {
            // A single pass, so the backslashes it inserts are not escaped again: "a_b" becomes
            // "a\_b".
            return Regex.Replace(s, @"([\\*_~`|>\[\]#@<])", "\\$1");
        }
    }
}
