// Stand-in for the game's dedicated server with BepInEx, and no more than it does for the plugin:
// it sets the config folder, creates the plugin, calls Awake, then every frame sets the frame
// time, calls Update and steps the coroutines, and exits with the code given to Application.Quit.
// The players in a players file (a player a line: name, then a platform id such as Xbox_123)
// stand for the peers, and the file is read again whenever it changes.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using RebootyMcRealmface;
using UnityEngine;

public sealed class StandInServer
{
    private readonly string _playersFile;
    private DateTime _playersStamp = DateTime.MinValue;

    public StandInServer(string configFolder, string world, string playersFile)
    {
        _playersFile = playersFile;
        Paths.ConfigPath = configFolder;
        Application.Reset();
        SteamManager.Initialized = true;
        ZNet.instance = new ZNet { WorldName = world };
        ReadPlayers();
        Plugin = new Plugin();
        Call("Awake");
    }

    public Plugin Plugin { get; }

    // One frame of the game loop, dt seconds after the last.
    public void Frame(float dt)
    {
        Time.unscaledDeltaTime = dt;
        ReadPlayers();
        Call("Update");
        Plugin.StepCoroutines();
    }

    // Unity calls a behaviour's Awake and Update by name, private or not.
    private void Call(string name)
    {
        typeof(Plugin).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(Plugin, null);
    }

    private void ReadPlayers()
    {
        if (string.IsNullOrEmpty(_playersFile)) return;
        DateTime stamp = File.Exists(_playersFile) ? File.GetLastWriteTimeUtc(_playersFile) : DateTime.MinValue;
        if (stamp == _playersStamp) return;
        _playersStamp = stamp;
        ZNet.instance.Peers.Clear();
        if (stamp == DateTime.MinValue) return;
        foreach (string raw in File.ReadAllLines(_playersFile))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            int at = line.LastIndexOf(' ');
            string id = at > 0 ? line.Substring(at + 1) : "";
            ZNet.instance.Peers.Add(new ZNetPeer { m_playerName = at > 0 ? line.Substring(0, at).Trim() : line, m_socket = new Socket(id) });
        }
    }

    private sealed class Socket : ISocket
    {
        private readonly string _host;

        public Socket(string host)
        {
            _host = host;
        }

        public string GetHostName()
        {
            return _host;
        }
    }

    public static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: StandInServer CONFIG_FOLDER WORLD_NAME [PLAYERS_FILE]");
            return 2;
        }
        StandInServer server = new StandInServer(Path.GetFullPath(args[0]), args[1], args.Length > 2 ? Path.GetFullPath(args[2]) : null);
        Stopwatch clock = Stopwatch.StartNew();
        while (Application.ExitCode == null)
        {
            Thread.Sleep(50);
            float dt = (float)clock.Elapsed.TotalSeconds;
            clock.Restart();
            server.Frame(dt);
        }
        Console.WriteLine("[Server] quit with exit code " + Application.ExitCode.Value);
        return Application.ExitCode.Value;
    }
}
