// Stand-in for ServerSync, which sends the server's config to clients. A dedicated server with
// this stand-in has no clients to sync with, so it only keeps what it is given.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public sealed class ConfigSync
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigSync(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool ModRequired { get; set; }

        public ConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> entry)
        {
            _entries.Add(entry);
            return entry;
        }

        public ConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> entry)
        {
            return AddConfigEntry(entry);
        }
    }
}
