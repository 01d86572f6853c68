/*
 * Declares every config entry of the mod as static fields and fills them in Bind, which reads each
 * key from the BepInEx config file (writing its default when absent) under numbered sections. Most
 * entries are also registered with the ServerSync ConfigSync: through the helper S for unranged
 * values, through F for floats with a range, or by hand for ranged integers and the enum. The
 * Discord entries are bound but never registered with sync. All fields stay null until Bind has
 * run, so Bind must come before any code reads a .Value.
 */
using BepInEx.Configuration;
using ServerSync;

namespace RebootyMcRealmface
{
    internal static class Settings
    {
        /// <summary>
        /// Registered as the ServerSync locking entry rather than as an ordinary synced value; its
        /// default is true.
        /// </summary>
        internal static ConfigEntry<bool> Locked;

        internal static ConfigEntry<string> ServerName;

        internal static ConfigEntry<bool> StatusFileEnabled;
        /// <summary>
        /// Kept between 5 and 300 by the range given at bind time; Status.cs also writes it into
        /// status.json as beatSec.
        /// </summary>
        internal static ConfigEntry<int> StatusIntervalSeconds;
        internal static ConfigEntry<bool> StatusIncludeNames;
        internal static ConfigEntry<bool> SteamRulesEnabled;

        internal static ConfigEntry<bool> RestarterEnabled;
        /// <summary>
        /// The float limits below use 0 as off where their descriptions say so, and F gives each
        /// one its range, e.g. MaxUptimeHours 0 to 720 and MaxMemoryGB 0 to 256.
        /// </summary>
        internal static ConfigEntry<float> MaxUptimeHours;
        internal static ConfigEntry<float> MaxMemoryGB;
        internal static ConfigEntry<float> MemoryMinUptimeHours;
        internal static ConfigEntry<bool> OnlyWhenEmpty;
        internal static ConfigEntry<int> EmptyMinutes;
        internal static ConfigEntry<float> MaxWaitHours;
        /// <summary>
        /// Raw text such as 04:00,16:00; as a plain string it gets no check at bind time, unlike
        /// the numbers.
        /// </summary>
        internal static ConfigEntry<string> DailyTimes;
        internal static ConfigEntry<string> WarnMinutes;
        internal static ConfigEntry<float> MinUptimeMinutes;
        internal static ConfigEntry<bool> RequestFileEnabled;

        /// <summary>
        /// Limited to 0 to 255 at bind time; the default of 1 makes a planned stop end with a
        /// non-zero code unless changed.
        /// </summary>
        internal static ConfigEntry<int> ExitCode;
        internal static ConfigEntry<bool> ShutdownRequestEnabled;
        internal static ConfigEntry<bool> SettingsRequestEnabled;

        /// <summary>
        /// Holds the webhook secret; it is only bound to the file and never passed to sync, so it
        /// stays in this config.
        /// </summary>
        internal static ConfigEntry<string> DiscordWebhookUrl;
        internal static ConfigEntry<bool> DiscordStops;
        internal static ConfigEntry<bool> DiscordOnline;
        internal static ConfigEntry<bool> DiscordSettings;

        internal static ConfigEntry<Words.Language> WarningLanguage;
        internal static ConfigEntry<string> TextWarnMinutes;
        internal static ConfigEntry<string> TextWarnOneMinute;
        internal static ConfigEntry<string> TextRestartingNow;

        /// <summary>
        /// Needs cfg and a ConfigSync for this mod; the numeric prefixes on section names make the
        /// sections sort 1 to 5 by name.
        /// </summary>
        internal static void Bind(ConfigFile cfg, ConfigSync sync)
        {
            Locked = cfg.Bind("1 - General", "ServerConfigLocked", true,
                "When on, only the server's own config counts (always the case for this server-only mod).");
            // Without this call ServerSync would not use Locked as its lock, and since Locked
            // skips S it would not be synced at all.
            sync.AddLockingConfigEntry(Locked);

            // The empty default makes the status code fall back to the world name, as
            // Snapshot.RealmName shows.
            ServerName = S(cfg, sync, "1 - General", "ServerName", "",
                "Name shown in Watchy McRealmface. Empty: the world's name.");

            StatusFileEnabled = S(cfg, sync, "2 - Status", "StatusFileEnabled", true,
                "Write BepInEx/config/RebootyMcRealmface/status.json for the Watchy McRealmface widget (read over FTP or SFTP).");
            // Integer ranges are bound directly because F only handles floats; the
            // AcceptableValueRange makes BepInEx clamp a value such as 2 up to 5, or 600 down to
            // 300.
            StatusIntervalSeconds = cfg.Bind("2 - Status", "StatusIntervalSeconds", 15,
                new ConfigDescription("Seconds between status updates.", new AcceptableValueRange<int>(5, 300)));
            // Registered by hand because it skipped S; without this line it would not be synced
            // like the entries around it.
            sync.AddConfigEntry(StatusIntervalSeconds);
            StatusIncludeNames = S(cfg, sync, "2 - Status", "StatusIncludeNames", true,
                "List who is online (name and platform) in status.json. The file is only reachable by whoever has the host's FTP login.");
            SteamRulesEnabled = S(cfg, sync, "2 - Status", "SteamRulesEnabled", true,
                "Publish uptime, memory, player count and the next restart as Steam server rules (A2S_RULES; never names: anyone can read them).");

            RestarterEnabled = S(cfg, sync, "3 - Restarter", "RestarterEnabled", false,
                "Restart the server by the rules below. Off: status only.");
            MaxUptimeHours = F(cfg, sync, "3 - Restarter", "MaxUptimeHours", 12f,
                "A restart is due after this many hours up. 0: never for uptime.", 0f, 720f);
            MaxMemoryGB = F(cfg, sync, "3 - Restarter", "MaxMemoryGB", 0f,
                "A restart is due once the server uses this much memory (GB). 0: never for memory.", 0f, 256f);
            MemoryMinUptimeHours = F(cfg, sync, "3 - Restarter", "MemoryMinUptimeHours", 2f,
                "The memory rule waits until the server has been up this long.", 0f, 720f);
            OnlyWhenEmpty = S(cfg, sync, "3 - Restarter", "OnlyWhenEmpty", true,
                "A due restart waits until nobody is online. Off: it is announced and done with players on, after the warnings.");
            // Same hand-made pattern as StatusIntervalSeconds: 0 to 1440 minutes, so anything from
            // no wait up to one day.
            EmptyMinutes = cfg.Bind("3 - Restarter", "EmptyMinutes", 30,
                new ConfigDescription("How long the server must be empty before a due restart.", new AcceptableValueRange<int>(0, 1440)));
            sync.AddConfigEntry(EmptyMinutes);
            // 0 to 168 hours, so at most a week; 0 keeps a due restart waiting with no limit.
            MaxWaitHours = F(cfg, sync, "3 - Restarter", "MaxWaitHours", 0f,
                "If a due restart has waited this long for an empty server, it is announced and done anyway. 0: wait for ever.", 0f, 168f);
            DailyTimes = S(cfg, sync, "3 - Restarter", "DailyTimes", "",
                "Fixed restarts every day, server local time, comma separated, e.g. 04:00,16:00. Done with players on, after the warnings.");
            WarnMinutes = S(cfg, sync, "3 - Restarter", "WarnMinutes", "10,5,1",
                "Minutes before a restart with players on at which everyone is warned.");
            MinUptimeMinutes = F(cfg, sync, "3 - Restarter", "MinUptimeMinutes", 15f,
                "Never restart a server that has been up for less than this.", 0f, 1440f);
            RequestFileEnabled = S(cfg, sync, "3 - Restarter", "RequestFileEnabled", true,
                "Restart on request: put a file named restart-request.txt in BepInEx/config/RebootyMcRealmface (by FTP), holding the minutes of warning (empty: the longest WarnMinutes; 0: now). Works even with RestarterEnabled off.");
            ExitCode = cfg.Bind("3 - Restarter", "ExitCode", 1,
                new ConfigDescription(
                    "The process exit code after the save. Most hosts bring a server back after a stop that is not 0; set 0 if yours restarts on any exit.",
                    new AcceptableValueRange<int>(0, 255)));
            sync.AddConfigEntry(ExitCode);
            ShutdownRequestEnabled = S(cfg, sync, "3 - Restarter", "ShutdownRequestEnabled", true,
                "Shut down on request: a file named shutdown-request.txt, like restart-request.txt. The server then ends with exit code 0, which most hosts leave down (a host that restarts on any exit brings it back). The mod cannot start a stopped server. Needs RequestFileEnabled.");
            SettingsRequestEnabled = S(cfg, sync, "3 - Restarter", "SettingsRequestEnabled", true,
                "Let Watchy McRealmface change the restarter's and Discord's settings through a file named settings-request.txt in the same folder. Every value is checked against its range here. Needs RequestFileEnabled.");

            // An enum entry; BepInEx stores it in the file by its name, and it is synced like the
            // others.
            WarningLanguage = cfg.Bind("4 - Messages", "WarningLanguage", Words.Language.English,
                "Language of the in-game restart warnings. The server cannot know each player's language, so the admin picks one.");
            sync.AddConfigEntry(WarningLanguage);
            // Empty strings here mean the built-in wording; TextWarnMinutes is meant to hold a {0}
            // placeholder for the minutes.
            TextWarnMinutes = S(cfg, sync, "4 - Messages", "TextWarnMinutes", "",
                "Your own words for the warning, {0} = minutes. Empty: the built-in text in WarningLanguage.");
            TextWarnOneMinute = S(cfg, sync, "4 - Messages", "TextWarnOneMinute", "",
                "Your own words for the last-minute warning. Empty: built-in.");
            TextRestartingNow = S(cfg, sync, "4 - Messages", "TextRestartingNow", "",
                "Your own words for the moment of the restart. Empty: built-in.");

            // The four Discord entries use cfg.Bind alone, so unlike the entries above none of
            // them is registered with sync.
            DiscordWebhookUrl = cfg.Bind("5 - Discord", "DiscordWebhookUrl", "",
                "This server's Discord webhook address. A secret: it stays in this file, and is never synced, logged or shown in status.json. Empty: no posts.");
            DiscordStops = cfg.Bind("5 - Discord", "DiscordStops", true,
                "Post planned restarts and shutdowns, when they happen, and when one is called off.");
            DiscordOnline = cfg.Bind("5 - Discord", "DiscordOnline", true,
                "Post when the server is up. Turn it off if another mod already says so.");
            DiscordSettings = cfg.Bind("5 - Discord", "DiscordSettings", false,
                "Post when a setting is changed from outside (Watchy McRealmface): which one, from what to what.");
        }

        /// <summary>
        /// Binds an entry without a range and registers it for sync in one step; T is inferred from
        /// def, so true gives a bool entry and "" a string entry.
        /// </summary>
        private static ConfigEntry<T> S<T>(ConfigFile cfg, ConfigSync sync, string section, string key, T def, string desc)
        {
            ConfigEntry<T> entry = cfg.Bind(section, key, def, desc);
            sync.AddConfigEntry(entry);
            return entry;
        }

        /// <summary>
        /// Float counterpart of S that also attaches an AcceptableValueRange, so e.g.
        /// MinUptimeMinutes stays within 0 to 1440 whatever the file holds.
        /// </summary>
        private static ConfigEntry<float> F(ConfigFile cfg, ConfigSync sync, string section, string key, float def,
            string desc, float min, float max)
        {
            ConfigEntry<float> entry = cfg.Bind(section, key, def,
                new ConfigDescription(desc, new AcceptableValueRange<float>(min, max)));
            sync.AddConfigEntry(entry);
            return entry;
        }
    }
}
