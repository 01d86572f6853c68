using System;
using System.Globalization;

namespace RebootyMcRealmface
{
    /// <summary>
    /// Every word the plugin says: the in-game warnings and the Discord posts.
    /// </summary>
    internal static class Words
    {
        // The languages the in-game warnings can be given in. English is the only one written so
        // far, so the built-in texts below are the English ones.
        internal enum Language
        {
            English,
        }

        internal enum Key
        {
            RestartIn,
            RestartMinute,
            Restart,
            ShutdownIn,
            ShutdownMinute,
            Shutdown,
        }

        internal enum Post
        {
            Online,
            RestartPlanned,
            ShutdownPlanned,
            CalledOff,
            Restart,
            ShutdownNow,
            SettingsChanged,
            Test,
        }

        /// <summary>
        /// The warning for key, {0} filled with the first of args. The admin's own text replaces
        /// the built-in one for the three restart keys when it is set.
        /// </summary>
        internal static string Get(Key key, params object[] args)
        {
            string custom = key == Key.RestartIn ? Settings.TextWarnMinutes.Value
                : key == Key.RestartMinute ? Settings.TextWarnOneMinute.Value
                : key == Key.Restart ? Settings.TextRestartingNow.Value
                : "";
            string builtIn = BuiltIn(key);
            if (!string.IsNullOrWhiteSpace(custom))
            {
                try
                {
                    return string.Format(CultureInfo.InvariantCulture, custom, args);
                }
                catch (FormatException)
                {
                    // A brace the admin typed by mistake must not keep the warning from being
                    // said, so the built-in text is said instead.
                    Plugin.Log.LogWarning("[Words] the custom text for " + key + " is not a valid format: the built-in text is used");
                }
            }
            return string.Format(CultureInfo.InvariantCulture, builtIn, args);
        }

        private static string BuiltIn(Key key)
        {
            switch (key)
            {
                case Key.RestartIn: return "The server restarts in {0} minutes.";
                case Key.RestartMinute: return "The server restarts in 1 minute.";
                case Key.Restart: return "The server is restarting now.";
                case Key.ShutdownIn: return "The server shuts down in {0} minutes.";
                case Key.ShutdownMinute: return "The server shuts down in 1 minute.";
                default: return "The server is shutting down now.";
            }
        }

        /// <summary>Shows the text to every player in the middle of the screen, and logs it.</summary>
        internal static void Tell(string text)
        {
            Plugin.Log.LogInfo("[Words] told in game: " + text);
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ShowMessage", (int)MessageHud.MessageType.Center, text);
            }
        }

        /// <summary>
        /// One line for Discord. realm comes already escaped; time is Discord's timestamp markup,
        /// used by the posts about a planned time.
        /// </summary>
        internal static string ForDiscord(Post post, string realm, string time)
        {
            switch (post)
            {
                case Post.Online: return "**" + realm + "** is up.";
                case Post.RestartPlanned: return "**" + realm + "** restarts at " + time + ". Players on it are warned in game.";
                case Post.ShutdownPlanned: return "**" + realm + "** shuts down at " + time + ". Players on it are warned in game.";
                case Post.CalledOff: return "The planned stop of **" + realm + "** is called off.";
                case Post.Restart: return "**" + realm + "** is restarting now.";
                case Post.ShutdownNow: return "**" + realm + "** is shutting down now.";
                case Post.SettingsChanged: return "Settings of **" + realm + "** changed:";
                default: return "A test post from **" + realm + "**: the webhook works.";
            }
        }
    }
}
