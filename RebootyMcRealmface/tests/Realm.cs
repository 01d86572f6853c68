using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using RebootyMcRealmface;
using UnityEngine;
using Xunit;

// The plugin keeps its state in statics, as it may in a game that loads it once; the tests take
// turns so each one has it alone.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RebootyMcRealmface.Tests
{
    /// <summary>One plugin in the stand-in server, in a fresh config folder of its own.</summary>
    internal sealed class Realm : IDisposable
    {
        internal readonly string Dir = Path.Combine(Path.GetTempPath(), "rebooty-" + Guid.NewGuid().ToString("N"));
        internal readonly StandInServer Server;
        private readonly string _players;
        private DateTime _stamp = DateTime.UtcNow.AddDays(-1);

        internal Realm(params string[] players)
        {
            Directory.CreateDirectory(Dir);
            _players = Path.Combine(Dir, "players.txt");
            Players(players);
            // The settings list is built once per process and the last answer kept; a new load
            // starts both over, as a new server process would.
            typeof(Adjust).GetField("_dials", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(Adjust).GetProperty("Last", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            ZNet.m_onlineBackend = OnlineBackendType.PlayFab;
            ZRoutedRpc.instance.Sent.Clear();
            Steamworks.SteamGameServer.Rules.Clear();
            Server = new StandInServer(Path.Combine(Dir, "config"), "Midgard", _players);
        }

        internal string Folder => Path.Combine(Dir, "config", "RebootyMcRealmface");
        internal string Cfg => Server.Plugin.Config.ConfigFilePath;
        internal Restarter Restarter => (Restarter)typeof(Plugin).GetField("_restarter", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Server.Plugin);

        // The time this many hours after the plugin started, for the uptime rules.
        internal static DateTime Up(double hours) => Plugin.StartedUtc.AddHours(hours);

        internal void Players(params string[] lines)
        {
            File.WriteAllLines(_players, lines);
            _stamp = _stamp.AddSeconds(1);
            File.SetLastWriteTimeUtc(_players, _stamp);
            if (Server != null) Server.Frame(0f);
        }

        internal void Drop(string file, string body) => File.WriteAllText(Path.Combine(Folder, file), body);

        internal bool Has(string file) => File.Exists(Path.Combine(Folder, file));

        // Ticks the restarter at each time given, as the plugin's one-second tick does.
        internal void Tick(params DateTime[] times)
        {
            foreach (DateTime t in times) Restarter.Tick(t);
        }

        // Frames of dt seconds until the plugin quits or the frames run out; the exit code or null.
        internal int? Frames(int count, float dt = 1f)
        {
            for (int i = 0; i < count && Application.ExitCode == null; i++) Server.Frame(dt);
            return Application.ExitCode;
        }

        internal JsonElement Status()
        {
            Server.Plugin.Publish();
            return JsonDocument.Parse(File.ReadAllText(Path.Combine(Folder, "status.json"))).RootElement;
        }

        internal static JsonElement Hall(JsonElement status) => status.GetProperty("servers")[0];

        public void Dispose()
        {
            ZNet.instance = null;
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
