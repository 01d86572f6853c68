using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace RebootyMcRealmface.Tests
{
    public class PluginTests
    {
        private static string[] Told() => ZRoutedRpc.instance.Sent.Select(s => (string)s.Value[1]).ToArray();

        [Fact]
        public void Awake_binds_the_config_and_off_a_dedicated_server_only_the_config_poll_runs()
        {
            using Realm realm = new Realm();
            string cfg = File.ReadAllText(realm.Cfg);
            foreach (string section in new[] { "[1 - General]", "[2 - Status]", "[3 - Restarter]", "[4 - Messages]", "[5 - Discord]" })
            {
                Assert.Contains(section, cfg);
            }
            Assert.Contains("MaxUptimeHours = 12", cfg);
            Assert.Contains("WarnMinutes = 10,5,1", cfg);
            Assert.Contains("WarningLanguage = English", cfg);
            Assert.True(Directory.Exists(realm.Folder));

            ZNet.instance.Dedicated = false;
            realm.Drop("restart-request.txt", "0");
            File.WriteAllText(realm.Cfg, cfg.Replace("EmptyMinutes = 30", "EmptyMinutes = 7"));
            File.SetLastWriteTimeUtc(realm.Cfg, DateTime.UtcNow.AddMinutes(1));
            Assert.Null(realm.Frames(20));
            Assert.Equal(7, Settings.EmptyMinutes.Value);
            Assert.True(realm.Has("restart-request.txt"));
            Assert.False(realm.Has("status.json"));
        }

        [Fact]
        public void Status_file_tells_the_hall_its_limits_switches_and_the_last_settings_answer()
        {
            using Realm realm = new Realm("Thorium Steam_1", "Ragnhild Xbox_2");
            JsonElement status = realm.Status();
            JsonElement hall = Realm.Hall(status);
            Assert.Equal("Midgard", hall.GetProperty("name").GetString());
            Assert.Equal("active", hall.GetProperty("state").GetString());
            Assert.Equal("starting", hall.GetProperty("verdict").GetString());
            Assert.True(hall.GetProperty("upH").GetDouble() >= 0);
            Assert.Equal(2, hall.GetProperty("players").GetInt32());
            Assert.Equal(new[] { "Thorium", "Ragnhild" }, hall.GetProperty("who").EnumerateArray().Select(p => p.GetProperty("name").GetString()));
            Assert.Empty(status.GetProperty("limits").EnumerateObject());
            Assert.Equal(new[] { "restart", "shutdown", "settings" }, hall.GetProperty("can").EnumerateArray().Select(c => c.GetString()));
            Assert.False(hall.TryGetProperty("settingsResult", out _));

            Settings.ServerName.Value = "Asgard";
            Settings.StatusIncludeNames.Value = false;
            Settings.RestarterEnabled.Value = true;
            Settings.ShutdownRequestEnabled.Value = false;
            DateTime t = DateTime.UtcNow;
            realm.Tick(t);
            realm.Drop("settings-request.txt", "id = abc\nMaxUptimeHours = 6\n");
            realm.Tick(t.AddSeconds(1), t.AddSeconds(2));
            Settings.DiscordWebhookUrl.Value = "http://127.0.0.1:9/api/webhooks/1";

            status = realm.Status();
            hall = Realm.Hall(status);
            Assert.Equal("Asgard", hall.GetProperty("name").GetString());
            Assert.False(hall.TryGetProperty("who", out _));
            Assert.Equal(6, status.GetProperty("limits").GetProperty("upH").GetDouble());
            Assert.Equal(30, status.GetProperty("limits").GetProperty("idleMin").GetDouble());
            Assert.Equal(new[] { "restart", "settings" }, hall.GetProperty("can").EnumerateArray().Select(c => c.GetString()));
            JsonElement hook = hall.GetProperty("settings").EnumerateArray().Single(d => d.GetProperty("key").GetString() == "DiscordWebhookUrl");
            Assert.Equal("set", hook.GetProperty("value").GetString());
            Assert.Equal("secret", hook.GetProperty("type").GetString());
            JsonElement answer = hall.GetProperty("settingsResult");
            Assert.Equal("abc", answer.GetProperty("id").GetString());
            Assert.True(answer.GetProperty("ok").GetBoolean());
            Assert.Equal("MaxUptimeHours: 12 -> 6", answer.GetProperty("changed")[0].GetString());
        }

        [Fact]
        public void Steam_rules_carry_the_numbers_and_the_countdown()
        {
            using Realm realm = new Realm("Thorium Steam_1");
            // The status reads the real clock: the plan made two ticks on is 7 minutes from now.
            DateTime t = DateTime.UtcNow.AddSeconds(-2);
            realm.Tick(t);
            realm.Status();
            Dictionary<string, string> rules = Steamworks.SteamGameServer.Rules;
            Assert.True(double.TryParse(rules["rb_up"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _));
            Assert.True(double.Parse(rules["rb_mem"], System.Globalization.CultureInfo.InvariantCulture) > 0);
            Assert.Equal("1", rules["rb_n"]);
            Assert.Equal("-1", rules["rb_rs"]);
            Assert.Equal("0", rules["rb_sd"]);
            Assert.Equal("0.2.1", rules["rb_v"]);

            realm.Drop("shutdown-request.txt", "7");
            realm.Tick(t.AddSeconds(1), t.AddSeconds(2));
            realm.Status();
            Assert.Equal("7", rules["rb_rs"]);
            Assert.Equal("1", rules["rb_sd"]);

            realm.Drop("restart-request.txt", "0");
            realm.Tick(t.AddSeconds(3), t.AddSeconds(4));
            Assert.Equal("0", rules["rb_rs"]);
            Assert.Equal("0", rules["rb_sd"]);
        }

        [Fact]
        public void A_due_restart_on_an_empty_server_waits_the_empty_minutes_then_saves_and_quits_with_the_exit_code()
        {
            using Realm realm = new Realm();
            Settings.RestarterEnabled.Value = true;
            Settings.ExitCode.Value = 3;
            DateTime t = Realm.Up(12.5);
            realm.Tick(t, t.AddMinutes(29));
            Assert.Equal("due (up 13.0 h), empty for 29 of 30 min", realm.Restarter.Verdict);
            Assert.False(realm.Restarter.Going);

            realm.Tick(t.AddMinutes(30));
            Assert.True(realm.Restarter.Going);
            Assert.Equal("deactivating", Realm.Hall(realm.Status()).GetProperty("state").GetString());
            Assert.Equal(3, realm.Frames(10));
            Assert.Equal(1, ZNet.instance.Saves);
            Assert.Equal("The server is restarting now.", Told().Last());
        }

        [Fact]
        public void Players_hold_a_due_restart_off_until_the_longest_wait_turns_it_into_a_countdown()
        {
            using Realm realm = new Realm("Thorium Steam_1");
            Settings.RestarterEnabled.Value = true;
            Settings.MaxWaitHours.Value = 1f;
            DateTime t = Realm.Up(13);
            realm.Tick(t);
            Assert.Equal("due (up 13.0 h), 1 player(s) online", realm.Restarter.Verdict);
            Assert.Null(realm.Restarter.PlannedUtc);

            realm.Tick(t.AddHours(1));
            Assert.Equal(t.AddHours(1).AddMinutes(10), realm.Restarter.PlannedUtc);
            Assert.Contains("waited 1 h for an empty hall", realm.Restarter.Verdict);
            Assert.Equal(new[] { "The server restarts in 10 minutes." }, Told());
        }

        [Fact]
        public void Min_uptime_holds_every_rule_off_and_the_memory_rule_waits_its_own_uptime()
        {
            using Realm realm = new Realm("Thorium Steam_1");
            Settings.RestarterEnabled.Value = true;
            Settings.MaxUptimeHours.Value = 0.1f;
            DateTime early = Realm.Up(0.2);
            Settings.DailyTimes.Value = early.AddMinutes(3).ToLocalTime().ToString("HH:mm");
            realm.Tick(early);
            Assert.StartsWith("not due", realm.Restarter.Verdict);
            Assert.Null(realm.Restarter.PlannedUtc);
            realm.Tick(Realm.Up(0.3));
            Assert.StartsWith("due (up 0.3 h)", realm.Restarter.Verdict);

            Settings.DailyTimes.Value = "";
            Settings.MaxUptimeHours.Value = 0f;
            Settings.MaxMemoryGB.Value = 0.01f;
            realm.Tick(Realm.Up(1));
            Assert.StartsWith("not due", realm.Restarter.Verdict);
            realm.Tick(Realm.Up(3));
            Assert.StartsWith("due (using ", realm.Restarter.Verdict);
        }

        [Fact]
        public void A_daily_time_is_planned_once_warned_down_and_not_planned_again_after_a_cancel()
        {
            using Realm realm = new Realm("Thorium Steam_1");
            Settings.RestarterEnabled.Value = true;
            Settings.MaxUptimeHours.Value = 0f;
            DateTime from = Realm.Up(1);
            DateTime slot = new DateTime(from.Ticks - from.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc).AddMinutes(12);
            Settings.DailyTimes.Value = slot.ToLocalTime().ToString("HH:mm");

            realm.Tick(slot.AddMinutes(-11));
            Assert.Null(realm.Restarter.PlannedUtc);
            realm.Tick(slot.AddMinutes(-4.5), slot.AddMinutes(-4), slot.AddMinutes(-0.5));
            Assert.Equal(slot, realm.Restarter.PlannedUtc);
            Assert.Equal(new[] { "The server restarts in 5 minutes.", "The server restarts in 1 minute." }, Told());

            realm.Drop("restart-cancel.txt", "");
            realm.Tick(slot.AddMinutes(-0.4), slot.AddMinutes(-0.3));
            Assert.Null(realm.Restarter.PlannedUtc);
            Assert.False(realm.Restarter.Going);
        }

        [Fact]
        public void Restart_requests_plan_by_minutes_take_the_longest_warning_for_words_and_are_called_off_by_a_cancel()
        {
            using Realm realm = new Realm("Thorium Steam_1");
            DateTime t = DateTime.UtcNow;
            realm.Tick(t);
            realm.Drop("restart-request.txt", "3");
            realm.Tick(t.AddSeconds(1));
            Assert.Null(realm.Restarter.PlannedUtc);
            realm.Tick(t.AddSeconds(2));
            Assert.Equal(t.AddSeconds(2).AddMinutes(3), realm.Restarter.PlannedUtc);
            Assert.False(realm.Has("restart-request.txt"));

            realm.Drop("restart-request.txt", "soon");
            realm.Tick(t.AddSeconds(3), t.AddSeconds(4));
            Assert.Equal(t.AddSeconds(4).AddMinutes(10), realm.Restarter.PlannedUtc);

            realm.Drop("restart-cancel.txt", "");
            realm.Tick(t.AddSeconds(5));
            Assert.Null(realm.Restarter.PlannedUtc);

            realm.Drop("restart-request.txt", "0");
            realm.Tick(t.AddSeconds(6), t.AddSeconds(7));
            Assert.True(realm.Restarter.Going);
            Assert.False(realm.Restarter.Shutdown);
        }

        [Fact]
        public void A_request_file_still_growing_is_not_taken()
        {
            using Realm realm = new Realm("Thorium Steam_1");
            DateTime t = DateTime.UtcNow;
            realm.Tick(t);
            realm.Drop("restart-request.txt", "5");
            realm.Tick(t.AddSeconds(1));
            File.AppendAllText(Path.Combine(realm.Folder, "restart-request.txt"), "0");
            realm.Tick(t.AddSeconds(2));
            Assert.Null(realm.Restarter.PlannedUtc);
            realm.Tick(t.AddSeconds(3));
            Assert.Equal(t.AddSeconds(3).AddMinutes(50), realm.Restarter.PlannedUtc);
        }

        [Fact]
        public void A_shutdown_request_wins_over_a_restart_and_quits_with_zero()
        {
            using Realm realm = new Realm("Thorium Steam_1");
            DateTime t = DateTime.UtcNow;
            realm.Tick(t);
            realm.Drop("restart-request.txt", "7");
            realm.Drop("shutdown-request.txt", "0");
            realm.Tick(t.AddSeconds(1), t.AddSeconds(2));
            Assert.True(realm.Restarter.Shutdown);
            Assert.False(realm.Has("restart-request.txt"));
            Assert.Equal(0, realm.Frames(10));
            Assert.Equal("The server is shutting down now.", Told().Last());
        }

        [Fact]
        public void A_shutdown_request_left_from_before_the_start_is_thrown_away()
        {
            using Realm realm = new Realm();
            realm.Drop("shutdown-request.txt", "0");
            DateTime t = DateTime.UtcNow;
            realm.Tick(t, t.AddSeconds(1), t.AddSeconds(2));
            Assert.False(realm.Has("shutdown-request.txt"));
            Assert.False(realm.Restarter.Going);
        }

        [Fact]
        public void An_accepted_settings_request_is_saved_in_the_config_and_answered_under_its_id()
        {
            using Realm realm = new Realm();
            DateTime t = DateTime.UtcNow;
            realm.Tick(t);
            realm.Drop("settings-request.txt", "id = r2\r\nMaxUptimeHours = 6\r\nDailyTimes = 04:00,16:00\r\n");
            realm.Tick(t.AddSeconds(1), t.AddSeconds(2));
            Assert.Equal(6f, Settings.MaxUptimeHours.Value);
            string cfg = File.ReadAllText(realm.Cfg);
            Assert.Contains("MaxUptimeHours = 6", cfg);
            Assert.Contains("DailyTimes = 04:00,16:00", cfg);
            JsonElement answer = Realm.Hall(JsonDocument.Parse(File.ReadAllText(Path.Combine(realm.Folder, "status.json"))).RootElement).GetProperty("settingsResult");
            Assert.Equal("r2", answer.GetProperty("id").GetString());
            Assert.Equal(2, answer.GetProperty("changed").GetArrayLength());
        }

        [Theory]
        [InlineData("EmptyMinutes = 9999", "EmptyMinutes: from 0 to 1440")]
        [InlineData("OnlyWhenEmpty = yes", "OnlyWhenEmpty: true or false")]
        [InlineData("MaxWaitHours = 1,5", "MaxWaitHours: a number")]
        [InlineData("ExitCode = 0", "ExitCode: not a setting that can be changed from outside")]
        [InlineData("EmptyMinutes = 5\nEmptyMinutes = 6", "EmptyMinutes: given twice")]
        [InlineData("WarnMinutes = 10,0", "WarnMinutes: minutes from 1 to 240 like 10,5,1")]
        [InlineData("DiscordWebhookUrl = http://example.com/hook", "DiscordWebhookUrl: not a Discord webhook address")]
        public void One_bad_line_refuses_the_whole_settings_request(string bad, string refusal)
        {
            using Realm realm = new Realm();
            realm.Tick(DateTime.UtcNow);
            Adjust.Apply("id = r1\nMaxUptimeHours = 6\n" + bad + "\n", DateTime.UtcNow);
            Assert.Equal(12f, Settings.MaxUptimeHours.Value);
            Assert.Equal(30, Settings.EmptyMinutes.Value);
            Assert.False(Adjust.Last.Ok);
            Assert.Equal(new[] { refusal }, Adjust.Last.Refused);
            Assert.Empty(Adjust.Last.Changed);
        }

        [Fact]
        public void A_hand_edit_is_reloaded_by_the_poll_and_a_settings_request_is_not_taken_for_one()
        {
            using Realm realm = new Realm();
            StringWriter log = new StringWriter();
            TextWriter was = Console.Out;
            Console.SetOut(log);
            try
            {
                DateTime t = DateTime.UtcNow;
                realm.Tick(t);
                realm.Drop("settings-request.txt", "id = h\nEmptyMinutes = 9\n");
                realm.Tick(t.AddSeconds(1), t.AddSeconds(2));
                Assert.Equal(9, Settings.EmptyMinutes.Value);
                realm.Frames(6);
                Assert.DoesNotContain("changed on disk", log.ToString());

                File.WriteAllText(realm.Cfg, File.ReadAllText(realm.Cfg).Replace("EmptyMinutes = 9", "EmptyMinutes = 4"));
                File.SetLastWriteTimeUtc(realm.Cfg, DateTime.UtcNow.AddMinutes(1));
                realm.Frames(6);
                Assert.Equal(4, Settings.EmptyMinutes.Value);
                Assert.Contains("config file changed on disk", log.ToString());
            }
            finally
            {
                Console.SetOut(was);
            }
        }

        [Fact]
        public void Discord_gets_each_post_in_order_with_the_realm_escaped_and_mentions_off()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            List<JsonElement> posts = new List<JsonElement>();
            Thread serve = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = listener.GetContext();
                        using (StreamReader r = new StreamReader(c.Request.InputStream))
                        {
                            lock (posts) posts.Add(JsonDocument.Parse(r.ReadToEnd()).RootElement);
                        }
                        c.Response.StatusCode = 204;
                        c.Response.Close();
                    }
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                }
            }) { IsBackground = true };
            serve.Start();

            using Realm realm = new Realm("Thorium Steam_1");
            Settings.ServerName.Value = "Mid_gard @everyone";
            Settings.DiscordSettings.Value = true;
            Settings.DiscordWebhookUrl.Value = "http://127.0.0.1:" + port + "/api/webhooks/1";
            DateTime t = DateTime.UtcNow;
            realm.Tick(t);
            realm.Drop("restart-request.txt", "5");
            realm.Tick(t.AddSeconds(1), t.AddSeconds(2));
            realm.Drop("restart-cancel.txt", "");
            realm.Tick(t.AddSeconds(3));
            realm.Drop("settings-request.txt", "id = d\nMaxUptimeHours = 6\n");
            realm.Tick(t.AddSeconds(4), t.AddSeconds(5));
            realm.Drop("restart-request.txt", "0");
            realm.Tick(t.AddSeconds(6), t.AddSeconds(7));
            Discord.Flush(5000);
            for (int i = 0; i < 50 && posts.Count < 5; i++) Thread.Sleep(100);

            string[] texts;
            lock (posts) texts = posts.Select(p => p.GetProperty("content").GetString()).ToArray();
            Assert.Equal(5, texts.Length);
            Assert.StartsWith("**Mid\\_gard \\@everyone** is up", texts[0]);
            Assert.Contains("restarts at <t:", texts[1]);
            Assert.Contains("called off", texts[2]);
            Assert.EndsWith("changed:\n`MaxUptimeHours: 12 -> 6`", texts[3]);
            Assert.Contains("restarting now", texts[4]);
            Assert.All(posts, p => Assert.Equal(0, p.GetProperty("allowed_mentions").GetProperty("parse").GetArrayLength()));

            Settings.DiscordWebhookUrl.Value = "http://127.0.0.1:" + port + "/api/webhooks/1?x=1";
            Discord.Say(Words.Post.Test);
            Discord.Flush(2000);
            Thread.Sleep(300);
            Assert.Equal(5, posts.Count);
            listener.Stop();
        }

        [Fact]
        public void Roster_leaves_out_peers_not_ready_relabels_placeholders_and_names_platforms_on_both_backends()
        {
            using Realm realm = new Realm("Thorium Steam_1", "Stranger Xbox_2", "Ragnhild PlayStation_3", "Sigrun Nintendo_4", "Ulf nothing");
            ZNet.instance.Peers.Add(new ZNetPeer { m_playerName = "Halfway", Ready = false });
            List<Person> people = Roster.Now();
            Assert.Equal(new[] { "Thorium", "(joining)", "Ragnhild", "Sigrun", "Ulf" }, people.Select(p => p.Name));
            Assert.Equal(new[] { "PC", "Xbox", "PlayStation", "Switch 2", "" }, people.Select(p => p.Platform));

            ZNet.m_onlineBackend = OnlineBackendType.Steamworks;
            Assert.All(Roster.Now(), p => Assert.Equal("PC", p.Platform));
        }

        [Fact]
        public void Words_fill_in_the_minutes_and_the_custom_texts_replace_only_the_restart_warnings()
        {
            using Realm realm = new Realm();
            Assert.Equal("The server restarts in 7 minutes.", Words.Get(Words.Key.RestartIn, 7));
            Assert.Equal("The server restarts in 1 minute.", Words.Get(Words.Key.RestartMinute));
            Assert.Equal("The server shuts down in 7 minutes.", Words.Get(Words.Key.ShutdownIn, 7));

            Settings.TextWarnMinutes.Value = "Reboot in {0} min!";
            Settings.TextWarnOneMinute.Value = "Last minute!";
            Settings.TextRestartingNow.Value = "Bye";
            Assert.Equal("Reboot in 7 min!", Words.Get(Words.Key.RestartIn, 7));
            Assert.Equal("Last minute!", Words.Get(Words.Key.RestartMinute));
            Assert.Equal("Bye", Words.Get(Words.Key.Restart));
            Assert.Equal("The server shuts down in 7 minutes.", Words.Get(Words.Key.ShutdownIn, 7));
            Assert.Equal("The server is shutting down now.", Words.Get(Words.Key.Shutdown));
        }
    }
}
