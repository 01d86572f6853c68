/*
 * Runs each status source against a real local endpoint: an HTTP listener for Feed, a pyftpdlib
 * FTP server for FtpSource, a temp folder for LanSource and a scripted UDP responder for
 * A2sSource. Each test starts a source through First and checks only the first Word or Lost it
 * raises. Sources that take requests are then asked to restart, cancel and drop files, and the
 * files that land on disk are checked. An empty string back from a request means it succeeded, and
 * any other text is the reason it did not. Each case ends by taking the endpoint away so the
 * source reports a loss or an unreachable server.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace WatchyMcRealmface.Tests;

public class SourceTests
{
    // The first Word or Lost a started source raises, then the source is stopped.
    static async Task<(string Kind, string Key, string Text)> First(ISource s)
    {
        // Continuations run asynchronously, so the awaiting test never resumes inline on the
        // source's event thread and so never calls Stop from inside the source's own callback;
        // TrySetResult lets any events after the first be dropped quietly instead of throwing.
        var got = new TaskCompletionSource<(string, string, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        s.Word += (key, json) => got.TrySetResult(("word", key, json));
        s.Lost += (key, why) => got.TrySetResult(("lost", key, why));
        s.Start();
        // If nothing arrives within 30 seconds, WaitAsync throws TimeoutException and the test
        // fails; the finally stops the source on every path, timeout included.
        try { return await got.Task.WaitAsync(TimeSpan.FromSeconds(30)); }
        finally { s.Stop(); }
    }

    static int FreePort()
    {
        // Binding to port 0 lets the OS pick an unused port, which is read back from the endpoint;
        // the probe is stopped at once so the test server can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    static string TempDir()
    {
        // The "N" format gives 32 hex digits without dashes, so every call gets its own folder;
        // nothing here deletes it afterwards.
        var dir = Path.Combine(Path.GetTempPath(), "watchy-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The Feed, FTP and LAN tests compare this text verbatim with what the source raises, so those
    /// sources must hand the document on unchanged.
    /// </summary>
    const string Status = "{\"at\":\"2026-12-15T10:00:00Z\",\"servers\":[{\"name\":\"Midgard\",\"state\":\"active\"}]}";

    [Fact]
    public async Task Feed_reads_the_watchers_document_over_http_and_is_lost_on_a_failed_status_or_a_gone_listener()
    {
        int port = FreePort();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var c = await listener.GetContextAsync();
                // Only the root path answers 200; any other path, such as /down, gets 503 with the
                // same body, so the Lost reason must come from the status and carry "503".
                c.Response.StatusCode = c.Request.Url!.AbsolutePath == "/" ? 200 : 503;
                var body = Encoding.UTF8.GetBytes(Status);
                await c.Response.OutputStream.WriteAsync(body);
                c.Response.Close();
            }
        });

        // The address is given without a scheme here and as a full http URL at the next Feed, so
        // both forms must be accepted.
        var feed = new Feed($"127.0.0.1:{port}", 15);
        Assert.Equal(("word", feed.Key, Status), await First(feed));
        Assert.False(feed.CanRestart);
        // Feed cannot restart, so RequestRestart must return a non-empty reason instead of the
        // empty string that means success.
        Assert.NotEqual("", await feed.RequestRestart(5));

        var (kind, _, why) = await First(new Feed($"http://127.0.0.1:{port}/down", 15));
        Assert.Equal("lost", kind);
        Assert.Contains("503", why);

        // With the listener stopped, the connection is refused, and the source must raise Lost
        // rather than Word.
        listener.Stop();
        Assert.Equal("lost", (await First(new Feed($"127.0.0.1:{port}", 15))).Kind);
    }

    [Fact]
    public async Task FtpSource_reads_status_over_ftp_drops_the_requests_there_and_is_lost_on_a_wrong_login()
    {
        string root = TempDir();
        // The status file sits under BepInEx/config/RebootyMcRealmface inside the FTP root, and
        // the realm's address names no folder, so FtpSource must find it in that path by itself.
        string folder = Path.Combine(root, "BepInEx", "config", "RebootyMcRealmface");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "status.json"), Status);
        int port = FreePort();
        // The -w switch grants write access, so the request files can be uploaded; -d sets the
        // served root, and -u/-P create the only login.
        using var server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
            ["-m", "pyftpdlib", "-i", "127.0.0.1", "-p", port.ToString(), "-w", "-d", root, "-u", "keeper", "-P", "mead"])
            { RedirectStandardError = true, RedirectStandardOutput = true })!;
        // Its log is read away, so a full pipe never stalls the server.
        server.BeginErrorReadLine();
        server.BeginOutputReadLine();
        try
        {
            // The loop polls up to 100 times at 100 ms, about 10 seconds, until the server accepts
            // a TCP connection; if it never does, the loop just ends and the asserts below fail.
            for (int i = 0; i < 100; i++)
            {
                try { using var probe = new TcpClient("127.0.0.1", port); break; }
                catch (SocketException) { await Task.Delay(100); }
            }

            var realm = new RealmSetting { Name = "Midgard", Kind = "ftp", Address = $"127.0.0.1:{port}", User = "keeper", Password = "mead" };
            var ftp = new FtpSource(realm, 15);
            Assert.Equal(("word", ftp.Key, Status), await First(ftp));
            Assert.True(ftp.CanRestart);
            Assert.Equal("", await ftp.RequestRestart(5));
            // The restart request is a file whose whole content is the minutes given, so 5 is
            // stored as "5".
            Assert.Equal("5", File.ReadAllText(Path.Combine(folder, "restart-request.txt")));
            Assert.Equal("", await ftp.CancelRestart());
            Assert.True(File.Exists(Path.Combine(folder, "restart-cancel.txt")));
            Assert.Equal("", await ftp.Drop("settings-request.txt", "id = x\nEmptyMinutes = 9\n"));
            // Drop uploads any named file with its text byte for byte, newlines included.
            Assert.Equal("id = x\nEmptyMinutes = 9\n", File.ReadAllText(Path.Combine(folder, "settings-request.txt")));

            // A folder that is not there: the server's own reason, not FluentFTP's wrapper.
            var gone = new FtpSource(new RealmSetting { Kind = "ftp", Address = $"127.0.0.1:{port}/gone", User = "keeper", Password = "mead" }, 15);
            var (goneKind, _, goneWhy) = await First(gone);
            Assert.Equal("lost", goneKind);
            Assert.Contains("No such file", goneWhy);
            // A request to the same missing folder returns the same server reason, so writes and
            // reads fail alike.
            Assert.Contains("No such file", await gone.RequestRestart(1));

            // The realm object is changed in place, so every FtpSource built after this logs in
            // with the wrong password; only a non-empty reason is checked, not its wording.
            realm.Password = "ale";
            var (kind, _, why) = await First(new FtpSource(realm, 15));
            Assert.Equal("lost", kind);
            Assert.NotEqual("", why);
            Assert.NotEqual("", await new FtpSource(realm, 15).RequestRestart(1));
        }
        finally
        {
            // Killing the server in the finally keeps it from outliving a failed assert; the temp
            // root is left behind.
            server.Kill();
        }
    }

    [Fact]
    public async Task LanSource_reads_status_in_a_folder_drops_the_requests_there_and_is_lost_without_it()
    {
        string folder = TempDir();
        File.WriteAllText(Path.Combine(folder, "status.json"), Status);
        var lan = new LanSource(new RealmSetting { Kind = "lan", Address = folder }, 15);
        // For a LAN source the label is the folder path itself.
        Assert.Equal(folder, lan.Label);
        Assert.Equal(("word", lan.Key, Status), await First(lan));
        Assert.Equal("", await lan.RequestRestart(0));
        // Zero minutes is accepted and written as "0".
        Assert.Equal("0", File.ReadAllText(Path.Combine(folder, "restart-request.txt")));
        Assert.Equal("", await lan.CancelRestart());
        Assert.True(File.Exists(Path.Combine(folder, "restart-cancel.txt")));
        Assert.Equal("", await lan.Drop("shutdown-request.txt", "3"));
        Assert.Equal("3", File.ReadAllText(Path.Combine(folder, "shutdown-request.txt")));

        File.Delete(Path.Combine(folder, "status.json"));
        Assert.Equal("lost", (await First(new LanSource(new RealmSetting { Kind = "lan", Address = folder }, 15))).Kind);
        // Cancelling against a folder that does not exist returns a reason instead of an empty
        // string.
        Assert.NotEqual("", await new LanSource(new RealmSetting { Kind = "lan", Address = Path.Combine(folder, "gone") }, 15).CancelRestart());
    }

    [Fact]
    public async Task A2sSource_reads_info_and_rb_rules_after_a_challenge_and_says_unreachable_when_nothing_answers()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int port = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        // The reply is the four-byte 0xFF header, the challenge type 0x41 and a four-byte token,
        // which a client must append to its next query.
        byte[] challenge = [0xFF, 0xFF, 0xFF, 0xFF, 0x41, 1, 2, 3, 4];
        // Builds the 0xFF header, then the type byte, then each string as UTF-8 followed by a NUL.
        static byte[] Packet(byte kind, params string[] parts)
        {
            var b = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, kind };
            foreach (var p in parts) { b.AddRange(Encoding.UTF8.GetBytes(p)); b.Add(0); }
            return [.. b];
        }
        _ = Task.Run(async () =>
        {
            while (true)
            {
                UdpReceiveResult r;
                try { r = await udp.ReceiveAsync(); } catch (ObjectDisposedException) { return; }
                byte[] q = r.Buffer;
                // A query counts as answered only if its last four bytes equal the token; any
                // other query gets the challenge, so the source must do the challenge round trip
                // before it gets info or rules.
                bool answered = q[^4..].SequenceEqual(challenge[5..]);
                byte[] reply;
                if (!answered) reply = challenge;
                else if (q[4] == 0x54)
                {
                    // Protocol, name, map, folder, game, app id, then the player count.
                    var info = new List<byte>(Packet(0x49)[..5]) { 17 };
                    // Slicing [5..] drops the header and type byte, leaving only the
                    // NUL-terminated strings.
                    info.AddRange(Packet(0, "Ironvale", "map", "valheim", "Valheim")[5..]);
                    // The reply stops after the max player count of 10, with none of the later
                    // fields, and the source must still parse it.
                    info.AddRange(new byte[] { 0x2C, 0x0A, 2, 10 });
                    reply = [.. info];
                }
                else
                {
                    // After the header and 0x45 comes the rule count as a little-endian short, 3,
                    // then three name and value pairs.
                    var rules = new List<byte>(Packet(0x45)) { 3, 0 };
                    rules.AddRange(Packet(0, "rb_up", "12.5", "rb_mem", "3.2", "rb_rs", "7")[5..]);
                    reply = [.. rules];
                }
                await udp.SendAsync(reply, r.RemoteEndPoint);
            }
        });

        var a2s = new A2sSource(new RealmSetting { Kind = "a2s", Address = $"127.0.0.1:{port}" }, 15);
        var (kind, key, json) = await First(a2s);
        Assert.Equal(("word", $"a2s:127.0.0.1:{port}"), (kind, key));
        // A2sSource builds its own watchers document: the name and player count come from info,
        // and rb_up, rb_mem and rb_rs map to upH, memGB and restartInMin; with rb_rs of 7 the
        // verdict reads "planned restart in 7 min".
        var hall = JsonDocument.Parse(json).RootElement.GetProperty("servers")[0];
        Assert.Equal("Ironvale", hall.GetProperty("name").GetString());
        Assert.Equal("active", hall.GetProperty("state").GetString());
        Assert.Equal(2, hall.GetProperty("players").GetInt32());
        Assert.Equal(12.5, hall.GetProperty("upH").GetDouble());
        Assert.Equal(3.2, hall.GetProperty("memGB").GetDouble());
        Assert.Equal(7, hall.GetProperty("restartInMin").GetInt32());
        Assert.Equal("planned restart in 7 min", hall.GetProperty("verdict").GetString());

        // Disposing the socket ends the responder loop through ObjectDisposedException; with
        // nothing answering, the source must still raise a document, with the state unreachable.
        udp.Dispose();
        var silent = await First(new A2sSource(new RealmSetting { Kind = "a2s", Address = $"127.0.0.1:{port}" }, 15));
        Assert.Equal("unreachable", JsonDocument.Parse(silent.Text).RootElement.GetProperty("servers")[0].GetProperty("state").GetString());
    }
}
