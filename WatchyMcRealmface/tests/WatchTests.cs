/*
 * Covers settings persistence, the Herald's built-in checks and one restart scenario. In that
 * scenario a plugin writes status under a temp folder, a LanSource sends requests into it, and the
 * Herald turns each status into notes. Settings are read from a config home redirected to a temp
 * path, so the tests never touch a real user file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace WatchyMcRealmface.Tests;

public class WatchTests
{
    [Fact]
    public void Settings_load_defaults_without_a_file_and_SaveOnly_keeps_a_hand_edit_of_another_field()
    {
        // Settings.Load looks under this fresh, missing folder, so it finds no file and returns
        // defaults; the variable is process-wide and stays set for later tests.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "watchy-" + Guid.NewGuid().ToString("N")));
        var set = Settings.Load();
        Assert.Equal(("", 15, true, true, 0), (set.Host, set.BeatSec, set.Notify, set.Topmost, set.Realms.Count));

        set.Host = "hall:8080";
        set.Realms.Add(new RealmSetting { Name = "Midgard", Kind = "lan", Address = "/srv/realm" });
        set.Save();
        var file = JsonNode.Parse(File.ReadAllText(Settings.FilePath))!.AsObject();
        // BeatSec is edited by hand after Save, so the reload can show that SaveOnly rewrote only
        // Topmost and kept the file's 30.
        file["BeatSec"] = 30;
        File.WriteAllText(Settings.FilePath, file.ToJsonString());

        set.Topmost = false;
        set.SaveOnly(nameof(Settings.Topmost));
        var again = Settings.Load();
        Assert.Equal((30, false, "hall:8080", "Midgard"), (again.BeatSec, again.Topmost, again.Host, again.Realms[0].Name));

        File.WriteAllText(Settings.FilePath, "{ not json");
        // A file that is not valid JSON makes Load fall back to defaults, so BeatSec is 15 again.
        Assert.Equal(15, Settings.Load().BeatSec);
    }

    [Fact]
    public void The_heralds_own_checks_pass()
    {
        // GetTempFileName creates an empty file, which SelfTest fills with its report and a RESULT
        // line, returning 0 when every check passes.
        string report = Path.GetTempFileName();
        Assert.Equal(0, Herald.SelfTest(report));
        Assert.Contains("RESULT: PASS", File.ReadAllText(report));
    }

    [Fact]
    public async Task A_restart_called_off_to_the_plugins_default_verdict_is_warned_of_again_when_planned_again()
    {
        // The plugin with its default settings in the stand-in server, one player on, asked
        // through a LAN source and read from the status file it writes.
        string dir = Path.Combine(Path.GetTempPath(), "watchy-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "players.txt"), "Thorium Steam_1");
        // The players file lists one player, and the server writes its status under
        // config/RebootyMcRealmface, the folder the LanSource points at.
        var hall = new StandInServer(Path.Combine(dir, "config"), "Midgard", Path.Combine(dir, "players.txt"));
        string folder = Path.Combine(dir, "config", "RebootyMcRealmface");
        var lan = new LanSource(new RealmSetting { Kind = "lan", Address = folder }, 15);
        var herald = new Herald();
        var notes = new List<Herald.Note>();
        // Each frame ticks the restarter and writes the status; a request is taken on its second look.
        void Beat(int frames)
        {
            for (int i = 0; i < frames; i++) hall.Frame(15f);
            var e = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "status.json"))).RootElement.GetProperty("servers")[0];
            // Each Beat hands the Herald one snapshot of the current status and collects whatever
            // notes that look produces.
            notes.AddRange(herald.Look([new Server("Midgard", e.GetProperty("state").GetString()!, e.GetProperty("verdict").GetString()!,
                e.GetProperty("upH").GetDouble(), null, 1, [])
                { RestartInMin = e.TryGetProperty("restartInMin", out var m) ? m.GetInt32() : null }]));
        }

        // The steps are request, two frames so it is taken, cancel, one frame, request again, then
        // two frames; exactly two identical warnings prove the Herald warns again once the second
        // restart is planned.
        Beat(1);
        Assert.Equal("", await lan.RequestRestart(10));
        Beat(2);
        Assert.Equal("", await lan.CancelRestart());
        Beat(1);
        Assert.Equal("", await lan.RequestRestart(10));
        Beat(2);
        Assert.Equal(["Midgard will restart soon", "Midgard will restart soon"], notes.Select(n => n.Title));
    }
}
