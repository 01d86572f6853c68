/*
 * Polls a game server's UDP query port on a fixed beat and raises each result as a JSON status
 * beat through Word. Start runs Loop on a background task. Each pass calls Info, then Rules, then
 * Json. Rules swallows its own query failures and returns an empty map, while a failure in Info
 * becomes an "unreachable" beat. Every query goes through Ask, which opens a new IPv4 UdpClient
 * and resolves the address again through Target. Stop only cancels the wait between passes, so a
 * pass already in flight runs to its end.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace WatchyMcRealmface;

/// <summary>
/// A game server that cannot talk HTTP: its query port speaks Steam's old
/// query protocol - UDP, send a question, read the answer. Plain info comes first;
/// the rb_ settings come from the rules query when the server answers it.
/// One packet each way. A query that never answers raises, and the loop
/// reports it as an unreachable beat.
/// </summary>
internal sealed class A2sSource : ISource
{
    private static readonly byte[] Head = [0xFF, 0xFF, 0xFF, 0xFF];
    private readonly RealmSetting _r;
    private readonly int _beat;
    private readonly CancellationTokenSource _stop = new();

    public A2sSource(RealmSetting r, int beatSec)
    { _r = r; _beat = Math.Max(10, beatSec); }

    public string Key => "a2s:" + _r.Address;
    public string Label => _r.Name.Length > 0 ? _r.Name : _r.Address;
    public event Action<string, string>? Word;
    /// <summary>
    /// The empty accessors discard every handler, so Lost is never raised from this source.
    /// </summary>
    event Action<string, string>? ISource.Lost { add { } remove { } }

    // A query port cannot restart the server.
    public bool CanRestart => false;
    public Task<string> RequestRestart(int minutes) => Task.FromResult("a Steam query cannot restart a server");
    public Task<string> CancelRestart() => Task.FromResult("a Steam query cannot restart a server");
    public Task<string> Drop(string file, string body) => Task.FromResult("a Steam query cannot drop a file");

    public void Start() => Task.Run(Loop);
    public void Stop() => _stop.Cancel();

    private async Task Loop()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                var (name, players) = await Info();
                var rules = await Rules();   // best effort: empty when not answered
                Word?.Invoke(Key, Json(name, players, rules));
            }
            catch (Exception e) when (e is SocketException or TimeoutException
                                     or InvalidDataException or FormatException or ArgumentException)
            {
                // A timeout yields the verdict "no answer from the query port (timed out)".
                Word?.Invoke(Key, JsonSerializer.Serialize(new
                {
                    at = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    servers = new[] { new { name = Label, state = "unreachable",
                        verdict = "no answer from the query port (" + Short(e) + ")" } },
                }));
            }
            // Stop cancels this delay, and the exception is swallowed so that the while condition
            // ends the loop.
            try { await Task.Delay(_beat * 1000, _stop.Token); }
            catch (OperationCanceledException) { }
        }
    }

    // One beat: name, state, verdict and players, plus the rb_ readings when present.
    private string Json(string name, int players, Dictionary<string, string> rules)
    {
        // D gives null when the rule is missing or not a number. It parses with the invariant
        // culture, so "1.5" reads the same on any locale.
        double? D(string m) => rules.TryGetValue(m, out var s)
            && double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
        // A negative rb_rs means no planned restart. The cast truncates, so "12.7" gives 12
        // minutes.
        var restIn = D("rb_rs") is double r && r >= 0 ? (int?)r : null;
        // Only the exact text "0" marks the server as deactivating, so an rb_rs of "0.0" stays
        // active and reads "planned restart in 0 min".
        var server = new Dictionary<string, object?>
        {
            ["name"] = _r.Name.Length > 0 ? _r.Name : name,
            ["state"] = rules.ContainsKey("rb_rs") && rules["rb_rs"] == "0" ? "deactivating" : "active",
            ["verdict"] = restIn is { } m ? $"planned restart in {m} min" : "",
            ["players"] = players,
        };
        if (D("rb_up") is double u) server["upH"] = u;
        if (D("rb_mem") is double g) server["memGB"] = g;
        if (restIn is { } mm) server["restartInMin"] = mm;
        return JsonSerializer.Serialize(new
        {
            at = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            servers = new[] { server },
        });
    }

    private IPEndPoint Target()
    {
        var a = _r.Address.Trim();
        // The last colon separates the port, so "host:27015" gives port 27015. A missing colon or
        // an empty host is rejected.
        int i = a.LastIndexOf(':');
        if (i <= 0) throw new FormatException("the a2s address needs host:queryport");
        // A non-numeric port throws FormatException. A port out of range makes IPEndPoint throw an
        // ArgumentException. Loop catches both.
        int port = int.Parse(a[(i + 1)..], System.Globalization.CultureInfo.InvariantCulture);
        var host = a[..i];
        // A literal address is used as it stands. A host name resolves to its first IPv4 address,
        // because Ask opens an IPv4-only client.
        var ip = IPAddress.TryParse(host, out var lit) ? lit
            : Array.Find(Dns.GetHostAddresses(host), x => x.AddressFamily == AddressFamily.InterNetwork)
              ?? throw new FormatException("no IPv4 address for " + host);
        return new IPEndPoint(ip, port);
    }

    // Send one packet, read one answer within three seconds; split (multi-packet)
    // answers are not read.
    private async Task<byte[]> Ask(byte[] query)
    {
        using var u = new UdpClient(AddressFamily.InterNetwork);
        var target = Target();
        await u.SendAsync(query, query.Length, target);
        var got = u.ReceiveAsync();
        // The answer must arrive within three seconds, or the query throws TimeoutException.
        if (await Task.WhenAny(got, Task.Delay(3000)) != got)
            throw new TimeoutException("timed out");
        var b = (await got).Buffer;
        // This check guarantees at least five bytes, so callers can read b[4] without a bounds
        // check.
        if (b.Length < 5 || b[0] != 0xFF || b[1] != 0xFF || b[2] != 0xFF || b[3] != 0xFF)
            throw new InvalidDataException("not an A2S answer (split packets are not read)");
        return b;
    }

    private async Task<(string, int)> Info()
    {
        var q = new List<byte>(Head) { 0x54 };
        q.AddRange(Encoding.ASCII.GetBytes("Source Engine Query\0"));
        var b = await Ask(q.ToArray());
        // The length check ensures the four challenge bytes at 5..8 exist. They are appended to
        // the same query and sent once more. A second challenge then fails at the next check.
        if (b[4] == 0x41 && b.Length >= 9)
        {   // challenge: answer with it
            q.AddRange(b[5..9]);
            b = await Ask(q.ToArray());
        }
        if (b[4] != 0x49) throw new InvalidDataException("unexpected info answer");

        // Reading starts at 6, past the four-byte header and two more bytes. It keeps the first
        // string, skips three, skips two bytes, then reads one byte as the player count.
        int i = 6;
        var name = Str(b, ref i); Str(b, ref i); Str(b, ref i); Str(b, ref i);
        i += 2;                       // app id
        if (i >= b.Length) throw new InvalidDataException("short info answer");
        // The name is cut to 40 characters.
        return (name.Length > 40 ? name[..40] : name, b[i]);
    }

    private async Task<Dictionary<string, string>> Rules()
    {
        var rules = new Dictionary<string, string>();
        try
        {
            // Bytes 5..8 are placeholders that a challenge answer overwrites before the resend.
            byte[] q = [0xFF, 0xFF, 0xFF, 0xFF, 0x56, 0xFF, 0xFF, 0xFF, 0xFF];
            var b = await Ask(q);
            if (b[4] == 0x41 && b.Length >= 9)
            {
                Array.Copy(b, 5, q, 5, 4);
                b = await Ask(q);
            }
            if (b[4] != 0x45 || b.Length < 7) return rules;   // not a rules answer

            // The pair count is little-endian, so bytes 03 00 give 3. Reading stops after 200
            // pairs or at the end of the buffer.
            int n = b[5] | (b[6] << 8), i = 7;
            for (int k = 0; k < n && k < 200 && i < b.Length; k++)
            {
                var key = Str(b, ref i); var val = Str(b, ref i);
                // Only rb_ keys are kept, and their values are cut to 20 characters. A repeated
                // key keeps its last value.
                if (key.StartsWith("rb_", StringComparison.Ordinal))
                    rules[key] = val.Length > 20 ? val[..20] : val;
            }
        }
        catch (Exception e) when (e is TimeoutException or InvalidDataException or SocketException) { }
        return rules;
    }

    /// <summary>
    /// Str reads up to a zero byte or the end of the buffer, then moves i one past it. Callers
    /// therefore compare i with the length. If i already lies past the end, GetString throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static string Str(byte[] b, ref int i)
    {
        int s = i;
        while (i < b.Length && b[i] != 0) i++;
        var t = Encoding.UTF8.GetString(b, s, Math.Min(i, b.Length) - s);
        i++;   // past the zero
        return t;
    }

    /// <summary>
    /// The message is cut to 80 characters so the verdict stays short.
    /// </summary>
    private static string Short(Exception e) =>
        e.Message.Length <= 80 ? e.Message : e.Message[..80];
}
