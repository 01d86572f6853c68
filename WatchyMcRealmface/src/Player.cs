namespace WatchyMcRealmface;

/// <summary>One entry of a server's "who" list: a player's name and the platform they joined from.</summary>
internal record Player(string Name, string Platform);
