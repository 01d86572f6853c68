/*
 * Runs the mod inside the game and only acts on a dedicated server. Awake binds the settings
 * through ServerSync, notes the config file's write time and builds one Restarter. Update then
 * polls the config file every five seconds on any machine, while on a dedicated server it ticks
 * the Restarter about once a second and publishes a status snapshot at the configured interval.
 * ChangeSettings and ReloadIfChanged share _configStamp, so a hand edit on disk is read before a
 * change made by the server is written, and the mod's own save is not mistaken for a hand edit.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using System;
using System.IO;
using UnityEngine;

namespace RebootyMcRealmface
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGUID = "weldevex.rebootymcrealmface";
        public const string ModName = "RebootyMcRealmface";
        public const string ModVersion = "0.2.1";

        internal static Plugin Instance { get; private set; } = null!;
        internal static ManualLogSource Log { get; private set; } = null!;
        internal static ConfigSync Sync { get; private set; } = null!;

        /// <summary>
        /// Set once, when the Plugin type is initialised; Machine.UptimeHours measures uptime from
        /// this instant.
        /// </summary>
        internal static readonly DateTime StartedUtc = DateTime.UtcNow;

        // How often, in seconds, to look whether the config file was
        // edited on disk while the server runs. Polling the file's stamp
        // picks up a hand edit without a restart.
        private const float ConfigPollInterval = 5f;
        /// <summary>
        /// Seconds gathered toward the next config poll; reset to zero each time it reaches
        /// ConfigPollInterval.
        /// </summary>
        private float _configPoll;
        private DateTime _configStamp;
        /// <summary>
        /// Seconds since the last Restarter tick and since the last status publish, both counted
        /// from unscaled frame time.
        /// </summary>
        private float _tick;
        private float _status;
        private Restarter _restarter = null!;

        internal static string Folder => Path.Combine(Paths.ConfigPath, ModName);

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            Sync = new ConfigSync(ModGUID)
            {
                DisplayName = ModName,
                CurrentVersion = ModVersion,
                MinimumRequiredVersion = ModVersion,
                ModRequired = false
            };
            Settings.Bind(Config, Sync);
            // Taken after Settings.Bind, so the file as it stands once settings are bound is the
            // baseline and the first poll reloads only on a later change.
            _configStamp = ConfigStamp();
            _restarter = new Restarter();

            try
            {
                Directory.CreateDirectory(Folder);
            }
            catch (Exception e)
            {
                Log.LogWarning("cannot create " + Folder + ": " + e.Message);
            }

            Log.LogInfo(ModName + " " + ModVersion + " loaded. It works only on a dedicated server; on a client or a hosted game it stays idle.");
        }

        // Only on the dedicated server, and only there.
        private static bool OnDedicatedServer =>
            ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.IsDedicated() && SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        private void Update()
        {
            PollConfig();

            if (!OnDedicatedServer)
            {
                return;
            }

            // Unscaled time, so the one-second tick and the status interval follow real time
            // whatever the game's time scale is.
            float dt = Time.unscaledDeltaTime;
            _tick += dt;
            _status += dt;

            if (_tick >= 1f)
            {
                // Reset to zero rather than reduced by one, so a long frame gives a single tick
                // with no catch-up: a 2.5 s frame makes one Tick call and the spare 1.5 s is
                // dropped.
                _tick = 0f;
                try
                {
                    // An exception in Tick is logged and swallowed, so one bad tick does not stop
                    // the next second's tick or the status publish below.
                    _restarter.Tick(DateTime.UtcNow);
                }
                catch (Exception e)
                {
                    Log.LogWarning("[Restarter] " + e.GetType().Name + ": " + e.Message);
                }
            }

            if (_status >= Settings.StatusIntervalSeconds.Value)
            {
                _status = 0f;
                Publish();
            }
        }

        internal void Publish()
        {
            try
            {
                Snapshot snapshot = Snapshot.Take(_restarter, DateTime.UtcNow);
                if (Settings.StatusFileEnabled.Value)
                {
                    StatusFile.Write(snapshot);
                }
                if (Settings.SteamRulesEnabled.Value)
                {
                    SteamRules.Set(snapshot);
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("[Status] " + e.GetType().Name + ": " + e.Message);
            }
        }

        private void PollConfig()
        {
            _configPoll += Time.unscaledDeltaTime;
            if (_configPoll < ConfigPollInterval)
            {
                return;
            }
            _configPoll = 0f;
            ReloadIfChanged();
        }

        // A change to settings made by the server comes through here, so
        // the file on disk never trails what the server is using. It first
        // picks up an edit made by hand, then changes, and writes back once.
        internal void ChangeSettings(Action change)
        {
            ReloadIfChanged();
            // Turned off so that each entry set inside change does not write the file on its own;
            // Save below writes all of them once.
            bool saving = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                change();
                Config.Save();
            }
            catch (Exception e)
            {
                Log.LogWarning("[Settings] " + e.GetType().Name + ": " + e.Message);
            }
            finally
            {
                Config.SaveOnConfigSet = saving;
                // Refreshed in finally, after this method's own Save and also after a failure, so
                // the next poll does not reload the file the mod just wrote.
                _configStamp = ConfigStamp();
            }
        }

        private void ReloadIfChanged()
        {
            try
            {
                DateTime now = ConfigStamp();
                if (now == _configStamp)
                {
                    return;
                }
                bool saving = Config.SaveOnConfigSet;
                // Reload sets every entry again, and with SaveOnConfigSet left on those sets could
                // write the file straight back and change its stamp.
                Config.SaveOnConfigSet = false;
                try
                {
                    Config.Reload();
                }
                finally
                {
                    Config.SaveOnConfigSet = saving;
                }
                // The stamp from before the reload is kept, so a file changed during the reload
                // differs from it and is reloaded on the next poll.
                _configStamp = now;
                Log.LogInfo("config file changed on disk: settings reloaded.");
            }
            catch (Exception e)
            {
                Log.LogWarning("config reload failed: " + e.Message);
            }
        }

        private DateTime ConfigStamp()
        {
            try
            {
                // DateTime.MinValue stands for a missing or unreadable file, so a file that
                // vanishes still differs from a real stamp and triggers one reload attempt.
                return File.Exists(Config.ConfigFilePath) ? File.GetLastWriteTimeUtc(Config.ConfigFilePath) : DateTime.MinValue;
            }
            catch
            {
                return DateTime.MinValue;
            }
        }
    }
}
