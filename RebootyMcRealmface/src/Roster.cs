/*
 * Lists who is on the server for the status panel, each as a name plus a platform label.
 * Roster.Now walks ZNet's peers, keeps only those that report ready and puts "(joining)" in place
 * of a blank or placeholder name. Label works out the platform from the peer's socket host name,
 * read according to the online backend in use. With no ZNet instance the list is empty, and any
 * platform that cannot be worked out is shown as an empty label.
 */
using System.Collections.Generic;

namespace RebootyMcRealmface
{
    internal readonly struct Person
    {
        internal readonly string Name;
        internal readonly string Platform;

        internal Person(string name, string platform)
        {
            Name = name;
            Platform = platform;
        }
    }

    // Who is on the server, in a form the panel can show.
    internal static class Roster
    {
        internal static List<Person> Now()
        {
            List<Person> people = new List<Person>();
            if (ZNet.instance == null)
            {
                return people;
            }

            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // A peer that is not yet ready is left out, so it does not count as a player for
                // the Restarter's empty-server checks.
                if (peer == null || !peer.IsReady())
                {
                    continue;
                }
                string name = peer.m_playerName;
                if (string.IsNullOrEmpty(name) || name == "Stranger" || name == "...")
                {
                    // Has connected, has not finished joining yet.
                    name = "(joining)";
                }
                people.Add(new Person(name, Label(peer)));
            }
            return people;
        }

        // The platform a player joined from, as the panel shows it; empty
        // when it cannot be told.
        private static string Label(ZNetPeer peer)
        {
            if (peer.m_socket == null || ZNet.instance == null)
            {
                return "";
            }

            Splatform.PlatformUserID id;
            // Under Steamworks the host name is only the account id and is paired with the
            // server's Steam platform; under PlayFab it is parsed as a full platform user id. Any
            // other backend gives no label.
            switch (ZNet.m_onlineBackend)
            {
                case OnlineBackendType.Steamworks:
                    id = new Splatform.PlatformUserID(
                        ZNet.instance.m_steamPlatform,
                        peer.m_socket.GetHostName());
                    break;
                case OnlineBackendType.PlayFab:
                    if (!Splatform.PlatformUserID.TryParse(
                        peer.m_socket.GetHostName(), out id))
                    {
                        return "";
                    }
                    break;
                default:
                    return "";
            }

            if (!id.m_platform.IsValid)
            {
                return "";
            }

            // Known platform names become panel labels, and any other valid platform is shown
            // under its own name.
            switch (id.m_platform.ToString())
            {
                case "Steam":
                    return "PC";
                case "Xbox":
                    return "Xbox";
                case "PlayStation":
                    return "PlayStation";
                case "Nintendo":
                    return "Switch 2";
                default:
                    return id.m_platform.ToString();
            }
        }
    }
}
