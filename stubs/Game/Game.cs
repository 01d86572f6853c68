// Stand-in for the game's own server types the plugin reads: the network with its peers and
// world, the platform ids players join with, the routed messages to players, and Steam's
// game-server rules. The start fills them in; nothing here talks to a network.
using System;
using System.Collections.Generic;

public enum OnlineBackendType
{
    Steamworks,
    PlayFab,
}

public interface ISocket
{
    string GetHostName();
}

public sealed class ZNetPeer
{
    public string m_playerName = "";
    public ISocket m_socket;
    public bool Ready = true;

    public bool IsReady()
    {
        return Ready;
    }
}

public sealed class ZNet
{
    public static ZNet instance;
    public static OnlineBackendType m_onlineBackend = OnlineBackendType.PlayFab;

    public Splatform.Platform m_steamPlatform = new Splatform.Platform("Steam");
    public readonly List<ZNetPeer> Peers = new List<ZNetPeer>();
    public string WorldName = "Dedicated";
    public bool Dedicated = true;
    // How often the world was saved, for the start to report.
    public int Saves;

    public bool IsServer()
    {
        return true;
    }

    public bool IsDedicated()
    {
        return Dedicated;
    }

    public List<ZNetPeer> GetPeers()
    {
        return new List<ZNetPeer>(Peers);
    }

    public string GetWorldName()
    {
        return WorldName;
    }

    public void Save(bool sync, bool saveOtherPlayerProfiles, bool waitForNextFrame)
    {
        Saves++;
        Console.WriteLine("[ZNet] world " + WorldName + " saved");
    }
}

public sealed class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance = new ZRoutedRpc();

    // Every call, in order, as the players would receive it.
    public readonly List<KeyValuePair<string, object[]>> Sent = new List<KeyValuePair<string, object[]>>();

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        Sent.Add(new KeyValuePair<string, object[]>(methodName, parameters));
        Console.WriteLine("[RPC] " + methodName + " to " + (targetPeerID == Everybody ? "everybody" : targetPeerID.ToString()) + ": " + string.Join(", ", parameters));
    }
}

public static class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }
}

public static class SteamManager
{
    public static bool Initialized { get; set; }
}

namespace Splatform
{
    public struct Platform
    {
        private readonly string _name;

        public Platform(string name)
        {
            _name = name ?? "";
        }

        public bool IsValid
        {
            get { return !string.IsNullOrEmpty(_name); }
        }

        public override string ToString()
        {
            return _name ?? "";
        }
    }

    // A player id as "Platform_id", such as Xbox_123 or Steam_76561198000000000.
    public struct PlatformUserID
    {
        public Platform m_platform;
        public string m_userID;

        public PlatformUserID(Platform platform, string userID)
        {
            m_platform = platform;
            m_userID = userID ?? "";
        }

        public static bool TryParse(string text, out PlatformUserID id)
        {
            id = default(PlatformUserID);
            int at = (text ?? "").IndexOf('_');
            if (at <= 0 || at == text.Length - 1) return false;
            id = new PlatformUserID(new Platform(text.Substring(0, at)), text.Substring(at + 1));
            return true;
        }

        public override string ToString()
        {
            return m_platform + "_" + m_userID;
        }
    }
}

namespace Steamworks
{
    public static class SteamGameServer
    {
        // The rules as a server browser's rules query would read them.
        public static readonly Dictionary<string, string> Rules = new Dictionary<string, string>();

        // A rule is printed when its value changes, as the messages to players are.
        public static void SetKeyValue(string pchKey, string pValue)
        {
            string was;
            if (!Rules.TryGetValue(pchKey, out was) || was != pValue)
            {
                Console.WriteLine("[Steam] " + pchKey + " = " + pValue);
            }
            Rules[pchKey] = pValue;
        }
    }
}
