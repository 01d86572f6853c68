using System.Text.Json.Nodes;
using Xunit;

namespace WatchyMcRealmface.Tests;

public class WatchTests
{
    [Fact]
    public void Settings_load_defaults_without_a_file_and_SaveOnly_keeps_a_hand_edit_of_another_field()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "watchy-" + Guid.NewGuid().ToString("N")));
        var set = Settings.Load();
        Assert.Equal(("", 15, true, true, 0), (set.Host, set.BeatSec, set.Notify, set.Topmost, set.Realms.Count));

        set.Host = "hall:8080";
        set.Realms.Add(new RealmSetting { Name = "Midgard", Kind = "lan", Address = "/srv/realm" });
        set.Save();
        var file = JsonNode.Parse(File.ReadAllText(Settings.FilePath))!.AsObject();
        file["BeatSec"] = 30;
        File.WriteAllText(Settings.FilePath, file.ToJsonString());

        set.Topmost = false;
        set.SaveOnly(nameof(Settings.Topmost));
        var again = Settings.Load();
        Assert.Equal((30, false, "hall:8080", "Midgard"), (again.BeatSec, again.Topmost, again.Host, again.Realms[0].Name));

        File.WriteAllText(Settings.FilePath, "{ not json");
        Assert.Equal(15, Settings.Load().BeatSec);
    }

    [Fact]
    public void The_heralds_own_checks_pass()
    {
        string report = Path.GetTempFileName();
        Assert.Equal(0, Herald.SelfTest(report));
        Assert.Contains("RESULT: PASS", File.ReadAllText(report));
    }
}
