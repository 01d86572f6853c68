/*
 * Publishes a few snapshot numbers as Steam server key-values. The first call looks up
 * Steamworks.SteamGameServer.SetKeyValue(string, string) by reflection, caches it and logs the
 * outcome; if the method is missing, the lookup is never retried. Each later call does nothing
 * until SteamManager reports itself initialized. An exception from publishing is logged the first
 * time only and ignored after that.
 */
using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;

namespace RebootyMcRealmface
{
    /// <summary>
    /// Steam server rules for the same numbers as the file: GetRules on A2S_RULES is open to
    /// anyone, so the keys carry nothing names or secrets can hide in.
    /// </summary>
    internal static class SteamRules
    {
        private static MethodInfo _set;
        private static bool _looked;
        private static bool _failedOnce;

        internal static void Set(Snapshot s)
        {
            if (!_looked)
            {
                _looked = true;
                Type t = AccessTools.TypeByName("Steamworks.SteamGameServer");
                _set = t == null ? null : t.GetMethod("SetKeyValue", BindingFlags.Public | BindingFlags.Static,
                    null, new Type[] { typeof(string), typeof(string) }, null);
                Plugin.Log.LogInfo(_set != null
                    ? "[Steam] server rules will be published (rb_up, rb_mem, rb_n, rb_rs, rb_sd, rb_v)"
                    : "[Steam] SteamGameServer.SetKeyValue not found: no server rules");
            }
            if (_set == null || !SteamManager.Initialized) return;
            try
            {
                Put("rb_up", s.UpH.ToString("0.0", CultureInfo.InvariantCulture));
                Put("rb_mem", s.MemGB >= 0d ? s.MemGB.ToString("0.0", CultureInfo.InvariantCulture) : "");
                Put("rb_n", s.People.Count.ToString(CultureInfo.InvariantCulture));
                // rb_rs is 0 while the stop is under way, the minutes left while one is counted
                // down, and -1 when none is planned; rb_mem is empty when memory is unknown.
                Put("rb_rs", s.Going ? "0" : (s.RestartInMin.HasValue ? s.RestartInMin.Value.ToString(CultureInfo.InvariantCulture) : "-1"));
                // 1 only for a shutdown that is pending or running, so a Shutdown flag with
                // nothing planned still reads 0.
                Put("rb_sd", s.Shutdown && (s.Going || s.RestartInMin.HasValue) ? "1" : "0");
                Put("rb_v", Plugin.ModVersion);
            }
            catch (Exception e)
            {
                if (!_failedOnce)
                {
                    _failedOnce = true;
                    Plugin.Log.LogWarning("[Steam] server rules failed (" + e.GetBaseException().Message + "); will keep trying quietly");
                }
            }
        }

        private static void Put(string key, string value)
        {
            // The method is static, so the target is null; the arguments match the (string,
            // string) signature looked up in Set.
            _set.Invoke(null, new object[] { key, value });
        }
    }
}
