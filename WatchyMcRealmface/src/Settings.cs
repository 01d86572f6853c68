using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WatchyMcRealmface;

/// <summary>
/// What the watch remembers between runs, kept as JSON in the user's application-data folder.
/// </summary>
internal sealed class Settings
{
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WatchyMcRealmface", "settings.json");

    /// <summary>The restart watcher's own HTTP host, the default hall; empty for none.</summary>
    public string Host { get; set; } = "";
    /// <summary>Seconds between polls; the plugin writes its status every 15 s.</summary>
    public int BeatSec { get; set; } = 15;
    public List<RealmSetting> Realms { get; set; } = [];
    /// <summary>Where the window was left; null places it in the top-right corner.</summary>
    public double? Left { get; set; }
    public double? Top { get; set; }
    public string Backdrop { get; set; } = "aurora-fjord";
    public bool Notify { get; set; } = true;
    public bool Topmost { get; set; } = true;

    /// <summary>The saved settings, or the defaults when the file is missing or unreadable.</summary>
    public static Settings Load()
    {
        try
        {
            var set = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Options) ?? new Settings();
            set.Realms ??= [];
            return set;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new Settings();
        }
    }

    public void Save() => Write(JsonSerializer.SerializeToNode(this, Options)!.AsObject());

    /// <summary>
    /// Writes only the named properties into the file and leaves the rest of it as it is, so a
    /// hand edit of another field is not overwritten.
    /// </summary>
    public void SaveOnly(params string[] names)
    {
        JsonObject file;
        try
        {
            file = JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            file = [];
        }
        JsonObject mine = JsonSerializer.SerializeToNode(this, Options)!.AsObject();
        foreach (string name in names)
        {
            file[name] = mine[name]?.DeepClone();
        }
        Write(file);
    }

    static void Write(JsonObject doc)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, doc.ToJsonString(Options));
    }
}

/// <summary>One realm to watch: Kind is ftp, lan or a2s; User and Password are for FTP.</summary>
internal sealed class RealmSetting
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "ftp";
    public string Address { get; set; } = "";
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
}
