using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Win32 = Microsoft.Win32;

namespace WatchyMcRealmface;

/// <summary>
/// The main window: a small, always-on-top, frameless window at the top-right of the
/// screen. The header is the drag bar; below it one card per server, and the tray icon's dot
/// carries the overall mood: gold = all well, ember = a warning, red = something is bad,
/// ash = no word.
/// </summary>
public partial class MainWindow : Window
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunName = "WatchyMcRealmface";

    internal const string ShowSignal = "WatchyMcRealmface.show";

    Settings _set;

    readonly bool _demo;
    DispatcherTimer? _demoTimer;
    Forms.NotifyIcon? _tray;
    System.Drawing.Icon? _trayIcon;
    DateTime? _lastWord;
    bool _leaving;
    bool _settled;
    bool _askedForRealms;

    readonly List<(string Name, HallCard Card)> _cards = [];

    // Where the halls get their word: each source polls one thing and names the server behind
    // it. The default hall first when there is one, then the realms; with none at all we wait
    // for you to add a server (see FirstRealms), and a lost source says why on its own card.
    readonly List<ISource> _sources = [];
    readonly Dictionary<string, Realmset> _realms = [];

    // The tray icon repaints only when its look changes; otherwise only its tip text is set.
    string _trayLook = "";

    readonly Herald _herald = new();
    readonly List<ControlWindow> _controls = [];

    // The servers on screen right now, kept so a control window and the restart menu know
    // what is there.
    List<Server> _shown = [];

    internal MainWindow(Settings settings, bool demo, bool quiet)
    {
        _set = settings;
        _demo = demo;
        InitializeComponent();

        TitleText.Text = "Watchy McRealmface";
        ApplyBackdrop();

        // Quiet stops after the visuals and backdrop. There is no tray, menu, placement or feed,
        // so Announce and SetTray return early.
        if (quiet)
        {
            return;
        }

        Topmost = _set.Topmost;

        // The header is the drag handle; the ✕ hides to the tray instead of exiting.
        Header.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();                              // blocks until the drag ends
                KeepPlace();
            }
        };
        // The button sits inside Header, so an unhandled press would bubble up to it and start
        // DragMove.
        HideButton.MouseLeftButtonDown += (_, e) => e.Handled = true;   // don't start a drag
        HideButton.MouseLeftButtonUp += (_, e) => { Hide(); e.Handled = true; };
        HideButton.MouseEnter += (_, _) => HideCross.Stroke = Ink.Bone;
        HideButton.MouseLeave += (_, _) => HideCross.Stroke = Ink.Mist;

        ContextMenu = BuildMenu();

        // The handle exists only from SourceInitialized on, which RoundCorners needs. Placing here
        // also happens before the first paint.
        SourceInitialized += (_, _) => { RoundCorners(); Place(); };
        IsVisibleChanged += (_, _) => { if (!IsVisible) LetGo(); };   // back to the tray: release the memory
        Closing += OnClosing;

        SetupTray();
        KeepAutostartTrue();
        StartFeed();
    }

    /// <summary>
    /// A second instance sets the signal (see <see cref="ShowSignal"/>); this brings the window
    /// back, even from the tray.
    /// </summary>
    internal void ListenForShow(EventWaitHandle signal)
    {
        var thread = new Thread(() =>
        {
            try
            {
                // The loop ends when the handle is disposed, which raises ObjectDisposedException
                // below.
                while (signal.WaitOne())
                {
                    // WPF objects belong to the UI thread, so the work is posted to it.
                    Dispatcher.BeginInvoke(() =>
                    {
                        Show();                          // back from the tray
                        if (WindowState == WindowState.Minimized)
                        {
                            WindowState = WindowState.Normal;
                        }
                        Activate();
                    });
                }
            }
            catch (ObjectDisposedException)
            {
            }
        })
        {
            IsBackground = true,                 // never keeps the process alive at exit
            Name = "show-signal",
        };
        thread.Start();
    }

    void StartFeed()
    {
        // (Re)connecting starts the card row over: a source we hang up on must not haunt it.
        _realms.Clear();
        // The cards hold the sources they were built with, so they go too; the next beat builds
        // them over the new sources.
        _cards.Clear();
        Halls.Children.Clear();
        // A manage window holds its source too, so it closes; Manage opens it again over the new
        // one. The loop runs over a copy because Closed removes the window from _controls.
        foreach (ControlWindow win in _controls.ToList())
        {
            win.Close();
        }

        if (_demo)
        {
            ShowWord("demo", Demo());
            _demoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _demoTimer.Tick += (_, _) => ShowWord("demo", Demo());
            _demoTimer.Start();
            return;
        }

        _sources.Clear();
        if (_set.Host.Length > 0)
        {
            _sources.Add(new Feed(_set.Host, _set.BeatSec));
        }

        foreach (RealmSetting r in _set.Realms)
        {
            if (r.Address.Length == 0)
            {
                continue;                        // a blank row is just a row you have not finished
            }

            // A Kind other than these three is ignored, and that row gets no source and no card.
            if (r.Kind.Equals("ftp", StringComparison.OrdinalIgnoreCase))
            {
                _sources.Add(new FtpSource(r, _set.BeatSec));
            }
            else if (r.Kind.Equals("lan", StringComparison.OrdinalIgnoreCase))
            {
                _sources.Add(new LanSource(r, _set.BeatSec));
            }
            else if (r.Kind.Equals("a2s", StringComparison.OrdinalIgnoreCase))
            {
                _sources.Add(new A2sSource(r, _set.BeatSec));
            }
        }

        // The prompt is deferred to ApplicationIdle so it runs after the constructor returns.
        // FirstRealms then decides by IsVisible whether to open the dialog or show a balloon.
        if (_sources.Count == 0)
        {
            ShowLost("No realm yet: right-click and choose Realms to add your server");

            // Offer it once (see FirstRealms).
            if (!_askedForRealms)
            {
                _askedForRealms = true;
                Dispatcher.BeginInvoke(FirstRealms, DispatcherPriority.ApplicationIdle);
            }

            return;
        }

        foreach (ISource s in _sources)
        {
            // Both events go through the dispatcher, so ShowWord and SourceLost always run on the
            // UI thread, whatever thread the source raises them on.
            s.Word += (key, line) => Dispatcher.BeginInvoke(() => ShowWord(key, line));
            s.Lost += (key, why) => Dispatcher.BeginInvoke(() => SourceLost(key, why));
            s.Start();
        }
    }

    void StopFeeds()
    {
        foreach (ISource s in _sources)
        {
            s.Stop();
        }
        _sources.Clear();
        _demoTimer?.Stop();
    }

    /// <summary>
    /// Called after settings change (realms saved): drop the old loops, reread the file, go
    /// again. Cheap, and the whole point is that changes take effect now and not at next sign-in.
    /// </summary>
    void Reconnect()
    {
        StopFeeds();

        // Only these three fields come from the file. Position, backdrop, notify and topmost keep
        // their in-memory values.
        var fresh = Settings.Load();             // this is what the Save just wrote
        _set.Host = fresh.Host;
        _set.BeatSec = fresh.BeatSec;
        _set.Realms = fresh.Realms;

        Word.Text = "Listening...";
        StartFeed();
    }

    void ShowWord(string key, string json)
    {
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return;                                // a torn beat: the next one mends it
        }

        using (doc)
        {
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            // When a property is missing, the out element stays default (Undefined). Num and Str
            // return null or "" for anything that is not an object, so an absent limits or host
            // block is harmless.
            root.TryGetProperty("limits", out JsonElement limits);

            root.TryGetProperty("host", out JsonElement host);

            var set = new Realmset
            {
                Up = Num(limits, "upH"),
                Mem = Num(limits, "memGB"),
                Idle = Num(limits, "idleMin"),
                WatcherAge = Num(root, "watcherAgeSec"),
                Err = Cut(Str(root, "error"), 60),
                HostTotal = Num(host, "memTotalGB"),
                HostAvail = Num(host, "memAvailGB"),
                Cpus = Num(host, "cpus"),
            };

            if (root.TryGetProperty("servers", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement e in arr.EnumerateArray())
                {
                    // The cap applies per source here and again across all sources in Render.
                    if (e.ValueKind == JsonValueKind.Object && set.Servers.Count < MaxHalls)
                    {
                        // One watcher covers every Valheim server on the box: each card carries
                        // the limits and names the realm it comes from.
                        set.Servers.Add(ReadServer(e) with
                        {
                            UpMax = set.Up,
                            MemMax = set.Mem,
                            IdleMin = set.Idle,
                            MemPeak = Num(e, "memPeakGB"),
                            Source = key,
                            Version = Cut(Str(root, "version"), 20),
                        });
                    }
                }
            }

            // Parsing uses the invariant culture and round-trip kind, so a trailing Z reads as UTC
            // before conversion to local time. A missing or unreadable time falls back to now.
            set.At = DateTime.TryParse(Str(root, "at"), System.Globalization.CultureInfo.InvariantCulture,
                                       System.Globalization.DateTimeStyles.RoundtripKind, out DateTime t)
                ? t.ToLocalTime() : DateTime.Now;

            // The whole set is replaced, so the next good beat after a loss clears Lost and Why.
            _realms[key] = set;
        }

        Render(fresh: true);
    }

    void SourceLost(string key, string why)
    {
        // A source that says nothing must go dark on its own cards, and the rest of the window
        // must say so too.
        if (!_realms.TryGetValue(key, out Realmset? set))
        {
            // A source lost before its first beat gets an empty set, which Render shows as one
            // placeholder card under the source's label.
            _realms[key] = set = new Realmset();
        }

        set.Lost = true;
        set.Why = why;
        Render(fresh: false);
    }

    IEnumerable<string> SourceOrder() =>
        _demo ? ["demo"] : _sources.Select(x => x.Key);

    void Render(bool fresh)
    {
        // One card row behind one title: every source's cards, in the order the realms were added.
        var all = new List<Server>();

        foreach (string key in SourceOrder())
        {
            if (!_realms.TryGetValue(key, out Realmset? r))
            {
                continue;
            }

            if (!r.Lost)
            {
                all.AddRange(r.Servers);
                continue;
            }

            // This realm went quiet: its cards say so in place, instead of going stale.
            string why = "no word: " + r.Why;

            if (r.Servers.Count == 0)
            {
                all.Add(new Server(_sources.FirstOrDefault(x => x.Key == key)?.Label ?? key,
                                   "unknown", why, null, null, null, null) { Source = key });
            }
            else
            {
                // The last known names are kept, so a lost realm does not rebuild the row, and its
                // cards only turn unknown.
                all.AddRange(r.Servers.Select(x => x with
                {
                    State = "unknown",
                    Verdict = why,
                    Players = null,
                    Who = null,
                }));
            }
        }

        all = [.. all.Take(MaxHalls)];

        // The cards are built once per set of names and kept: a new beat only updates them.
        // When the names change the row is rebuilt, and a card that was open stays open.
        bool names = !_cards.Select(c => c.Name).SequenceEqual(all.Select(s => s.Name));
        if (names)
        {
            HashSet<string> opened = _cards.Where(c => c.Card.Open).Select(c => c.Name).ToHashSet();
            _cards.Clear();
            Halls.Children.Clear();

            foreach (Server s in all)
            {
                var card = new HallCard(s.Name, opened.Contains(s.Name));
                ISource? src = _sources.FirstOrDefault(x => x.Key == s.Source);
                if (src is { CanRestart: true })
                {
                    card.ContextMenu = RestartMenu(src, s.Name);
                    card.Manage = () => OpenControl(src, s.Name);
                }

                _cards.Add((s.Name, card));
                Halls.Children.Add(card);
            }
        }

        // This loop pairs _cards and all by index. It relies on the rebuild above whenever the
        // names differ, so equal names also mean equal counts and order.
        for (int i = 0; i < all.Count; i++)
        {
            _cards[i].Card.Update(all[i], all[i].UpMax, all[i].MemMax);
        }

        // The herald: a balloon for each change worth telling, not a pop-up window.
        foreach (Herald.Note n in _herald.Look(all))
        {
            Announce(n);
        }

        _shown = all;
        // The loop runs over a copy because Close raises Closed, which removes the window from
        // _controls while the loop runs.
        foreach (ControlWindow win in _controls.ToList())
        {
            // A control window is keyed by source, not by name, so it follows the first card of
            // that source.
            Server? s = all.FirstOrDefault(x => x.Source == win.SourceKey);
            if (s is not null)
            {
                win.Update(s);
            }
            else
            {
                win.Close();                     // that realm has gone
            }
        }

        // A beat already queued from a source that has since stopped can still land in _realms.
        // Filtering by SourceOrder keeps it out of the live count.
        var live = _realms.Where(kv => SourceOrder().Contains(kv.Key) && !kv.Value.Lost)
                          .Select(kv => kv.Value).ToList();

        if (live.Count == 0)                       // nobody has answered yet, or times ran out
        {
            // The reason shown is the first non-empty Why of any realm, stale ones included, and
            // "no word yet" when there is none.
            string why = _realms.Values.Select(v => v.Why).FirstOrDefault(w => w.Length > 0) ?? "no word yet";
            ShowLost(why);
            return;
        }

        // Every live set has At set by ShowWord, so this Max is never null here.
        _lastWord = live.Max(v => v.At);

        // A hall that has come back: clouds and ash clear.
        Halls.Opacity = 1;
        Ember.Fill = Ink.Ember;
        Word.Foreground = Ink.Mist;
        Word.Text = "Last word " + _lastWord.Value.ToString("T");
        if (fresh)
        {
            Pulse();
        }

        // The first good render, once per process, schedules a single LetGo 4 s later. _settled is
        // never reset.
        if (!_settled)
        {
            _settled = true;
            var soon = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            soon.Tick += (_, _) => { soon.Stop(); LetGo(); };
            soon.Start();
        }

        // Below the cards, a line for the machine itself, from whichever realm reports a host.
        Realmset? host = live.FirstOrDefault(v => v.HostTotal > 0);
        // Memory in use is total minus available: 30.0 and 9.4 give "20.6 of 30.0 GB in use, 9.4
        // GB free".
        Rule.Text = host is null ? ""
            : $"Server machine, live: {host.HostTotal - host.HostAvail:0.0} of {host.HostTotal:0.0} GB memory in use, {host.HostAvail:0.0} GB free" +
              (host.Cpus is { } c ? $", {c:0} cores" : "") + ".";

        // And one line about the watch itself. Any realm's failure is worth saying.
        string err = live.Select(v => v.Err).FirstOrDefault(e => e.Length > 0) ?? "";

        List<KeyValuePair<string, Realmset>> silent = _realms
            .Where(kv => SourceOrder().Contains(kv.Key) && kv.Value.Lost).ToList();

        var beats = live.Where(v => v.WatcherAge is not null).Select(v => v.WatcherAge);
        // Max over double? skips nulls and gives null when no live realm reports an age, and null
        // counts as stale. For example, ages 30 and 200 give 200, which is over the 180 s (3 min)
        // limit.
        double? oldest = beats.DefaultIfEmpty(null).Max();   // the longest we have waited of ANY loop
        bool watchStale = oldest is null or > 180;

        Seer.Foreground = watchStale || err.Length > 0 || silent.Count > 0 ? Ink.Ember : Ink.Mist;
        // The order of precedence is read error, then silent sources, then a stale watcher, then
        // awake, then no age at all.
        Seer.Text = err.Length > 0 ? "The watch could not read the halls (" + err + ")."
                  : silent.Count > 0 ? $"{silent.Count} of {SourceOrder().Count()} sources silent: {silent[0].Value.Why}"
                  : oldest is { } a ? watchStale ? $"The restart watcher has been silent {a / 60:0} min."
                  : "Restart watcher awake." : "The restart watcher has left no word.";

        int standing = all.Count(s => s.State == "active");
        // A server with no player count adds nothing.
        int players = all.Sum(s => s.Players ?? 0);
        Title = $"{standing}/{all.Count} standing · Watchy McRealmface";

        // Bad outranks Warn, and Warn outranks the rest. Any other mood, Dim included, folds into
        // Ok, so an empty card row still tints gold.
        Mood mood = all.Select(s => Ink.Read(s).Mood).DefaultIfEmpty(Mood.Dim)
                       .Aggregate(Mood.Ok, (a, m) => m == Mood.Bad || a == Mood.Bad ? Mood.Bad
                                                   : m == Mood.Warn || a == Mood.Warn ? Mood.Warn : Mood.Ok);
        SetTray(mood == Mood.Bad ? "blood" : mood == Mood.Warn ? "ember" : "gold",
                $"Watchy McRealmface: {standing}/{all.Count} standing, {players} in the halls");
    }

    /// <summary>
    /// The manager window for one server, opened from its card.
    /// Only one per server: opening it again brings the existing one forward.
    /// </summary>
    void OpenControl(ISource src, string name)
    {
        ControlWindow? existing = _controls.FirstOrDefault(c => c.SourceKey == src.Key);
        if (existing is not null)
        {
            existing.Activate();
            return;
        }

        Server? current = _shown.FirstOrDefault(s => s.Source == src.Key);
        if (current is null)
        {
            return;                              // let go a moment ago: nothing to manage
        }

        var win = new ControlWindow(src, current, Announce) { Topmost = Topmost };
        _controls.Add(win);
        win.Closed += (_, _) => _controls.Remove(win);
        win.Update(current);
        win.Show();
    }

    ContextMenu RestartMenu(ISource src, string name)
    {
        // Built once per card (new names only): the labels are the same every beat.
        var menu = new ContextMenu();

        var manage = new MenuItem { Header = "Manage " + name + ": settings, reboot, shut down…" };
        manage.Click += (_, _) => OpenControl(src, name);
        menu.Items.Add(manage);
        menu.Items.Add(new Separator());

        void Item(string text, Func<Task<string>> act)
        {
            var item = new MenuItem { Header = text };
            item.Click += async (_, _) =>
            {
                // No word from the server, no request.
                Server? live = _shown.FirstOrDefault(s => s.Source == src.Key && s.Name == name);
                if (live?.State != "active")
                {
                    Announce(new Herald.Note(name + ": request not sent",
                                             "There is no word from this server, so nothing is asked of it.", true));
                    return;
                }

                // An empty reply means the request went out; any other text is the reason it did
                // not, and it is shown as a warning.
                string resp = await act();
                Announce(new Herald.Note(resp.Length == 0 ? name + ": request sent" : name + ": request not sent",
                                         resp.Length == 0 ? "The server picks it up within a few seconds and warns its players." : resp,
                                         resp.Length > 0));
            };
            menu.Items.Add(item);
        }

        Item("Restart " + name + " in 10 min (players warned)", () => src.RequestRestart(10));
        Item("Restart " + name + " in 1 min", () => src.RequestRestart(1));
        menu.Items.Add(new Separator());
        Item("Call off a planned restart or shutdown", src.CancelRestart);
        return menu;
    }

    /// <summary>
    /// Announce something that happened. Only a balloon: the watch may be out of view
    /// all day and must not pop a window. (Notify off = no balloon.)
    /// </summary>
    void Announce(Herald.Note note)
    {
        // A log of every note, only when WATCHY_NOTELOG is set; a failed write is ignored.
        string? noteLog = Environment.GetEnvironmentVariable("WATCHY_NOTELOG");
        if (!string.IsNullOrEmpty(noteLog))
        {
            try
            {
                File.AppendAllText(noteLog,
                    $"{DateTime.Now:HH:mm:ss} {(_set.Notify ? "shown" : "muted")} | {note.Title} | {note.Text}" + Environment.NewLine);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        // The log is written before this check, so muted notes are still logged.
        if (!_set.Notify || _tray is null)
        {
            return;
        }

        // Cutting to 63 and 250 characters keeps titles and texts within NotifyIcon's balloon
        // limits.
        string title = note.Title.Length > 63 ? note.Title[..63] : note.Title;  // limits (63/255)
        string text = note.Text.Length > 250 ? note.Text[..250] : note.Text;    //   NotifyIcon
        _tray.ShowBalloonTip(10000, title, text, note.Bad ? Forms.ToolTipIcon.Warning
                                                          : Forms.ToolTipIcon.Info);
    }

    void ShowLost(string why)     // the Great Hall in cloud and ash
    {
        Halls.Opacity = 0.45;
        Ember.Fill = Ink.Ash;
        Word.Foreground = Ink.Ember;
        Word.Text = _lastWord is { } t ? "No word since " + t.ToString("T") : "No word from the hall";
        Seer.Foreground = Ink.Ember;
        Seer.Text = why + " (trying again)";
        Title = "No word · Watchy McRealmface";
        SetTray("ash", "Watchy McRealmface: no word from the hall");
    }

    void Pulse()
    {
        TimeSpan d = TimeSpan.FromSeconds(1.1);
        var grow = new DoubleAnimation(1, 2.6, d) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        RingScale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        RingScale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        Ring.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.7, 0, d));
    }

    static string Cut(string s, int max) => s.Length <= max ? s : s[..max];

    static string Str(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    static double? Num(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDouble() : null;

    /// <summary>
    /// Read one server. This deliberately takes only what the window uses (Cut caps the texts,
    /// Math.Clamp the numbers) rather than copying the watcher object over: the beat comes
    /// off the wire, and the wire does not have to be trusted to stay well formed forever.
    /// </summary>
    internal static Server ReadServer(JsonElement e)
    {
        List<Player>? who = null;
        if (e.TryGetProperty("who", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
        {
            who = [];
            foreach (JsonElement p in arr.EnumerateArray())
            {
                if (who.Count < MaxWho)
                {
                    who.Add(new Player(Cut(Str(p, "name"), 40), Cut(Str(p, "platform"), 12)));
                }
            }
        }

        var server = new Server(Cut(Str(e, "name"), 40), Cut(Str(e, "state"), 20),
                                Cut(Str(e, "verdict"), 300), Num(e, "upH"), Num(e, "memGB"),
                                Num(e, "players") is { } n ? (int?)Math.Clamp(n, 0, 9999) : null,
                                who)
        {
            RestartInMin = Num(e, "restartInMin") is { } r ? (int?)Math.Clamp(r, 0, 9999) : null,
        };

        // Anything but the two plans this watch knows is dropped.
        string plan = Str(e, "plan");
        server.Plan = plan is "shutdown" or "restart" ? plan : "";

        // An old HAP has no "can": the Reboot/Shut down rows simply stay out of the menu.
        server.Can = Texts(e, "can", 8, 20);
        server.Dials = ReadDials(e);
        server.Answer = ReadAnswer(e);
        return server;
    }

    // What an old HAP leaves out stays out, and a modern one is capped: the wire is not trusted
    // to stay well formed (Cut decides what each field may be, not the writer).
    static List<string> Texts(JsonElement e, string key, int most, int length)
    {
        var list = new List<string>();
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement it in arr.EnumerateArray())
            {
                if (it.ValueKind == JsonValueKind.String && list.Count < most)
                {
                    list.Add(Cut(it.GetString() ?? "", length));
                }
            }
        }
        return list;
    }

    static List<Dial> ReadDials(JsonElement e)
    {
        var list = new List<Dial>();
        if (e.TryGetProperty("settings", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement it in arr.EnumerateArray())
            {
                string key = Str(it, "key");
                // A setting is skipped when the list already holds 40, when its key is empty,
                // longer than 60 or not plain ASCII letters and digits, or when the key repeats.
                // For a repeated key the first entry wins.
                if (list.Count >= 40 || key.Length is 0 or > 60 || !key.All(char.IsAsciiLetterOrDigit) || list.Any(x => x.Key == key))
                {
                    continue;
                }
                list.Add(new Dial(key, Cut(Str(it, "type"), 12), Cut(Str(it, "value"), 200), Num(it, "min"), Num(it, "max"), Cut(Str(it, "help"), 600)));
            }
        }
        return list;
    }

    static Answer? ReadAnswer(JsonElement e)
    {
        if (!e.TryGetProperty("settingsResult", out JsonElement r) || r.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // ok is true only for the JSON literal true; a string "true" or the number 1 reads as
        // false.
        return new Answer(Cut(Str(r, "id"), 40), r.TryGetProperty("ok", out JsonElement ok) && ok.ValueKind == JsonValueKind.True, Texts(r, "changed", 40, 200), Texts(r, "refused", 40, 200));
    }

    /// <summary>One realm's standing as its source last answered: its cards, when, and which
    /// limits judged them. Two realms are two of these; Render lays their cards in one row.</summary>
    sealed class Realmset
    {
        public List<Server> Servers = [];
        public double? Up, Mem, Idle, WatcherAge, HostTotal, HostAvail, Cpus;
        public bool Lost;
        public DateTime? At;
        public string Err = "", Why = "";
    }

    /// <summary>
    /// A fixed time for the demo, so a snapshot always shows the same beat; null follows the
    /// wall clock, so the demo cycles through its whole story.
    /// </summary>
    internal static double? DemoClock;

    /// <summary>
    /// The canned show: a running hall with players, one due and waiting to be empty, and one
    /// cycling through due, tearing down, starting and running again (see EmberfallDemo).
    /// </summary>
    internal static string Demo()
    {
        double now = DemoClock ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // % and / bind left to right, so this is (now % 600) / 600 in [0, 1). A remainder of 300
        // gives 7.7 h.
        double up = 7.2 + now % 600 / 600;       // 7.2-8.2 h, so the bar visibly fills
        // now = 620 gives 31 % 30 = 1.
        int emptyMin = (int)(now / 20) % 30;     // ticks a minute every 20 s while empty

        return JsonSerializer.Serialize(new
        {
            at = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            beatSec = 5,
            watcherAgeSec = (int)(now % 60),
            limits = new { upH = 12, memGB = 12, idleMin = 30 },
            // What the hall machine reports: enough to read as a live host line.
            host = new { memTotalGB = 30.0, memAvailGB = 9.4, cpus = 12 },
            servers = new object[]
            {
                new
                {
                    name = "Ironvale", state = "active", verdict = "not due",
                    upH = up, memGB = 6.4, memPeakGB = 7.1, players = 2,
                    // The column reads the wire the way the real watcher writes it.
                    who = new[] { new { name = "Thorium", platform = "PC" },
                                  new { name = "Ragnhild", platform = "Xbox" } },
                },
                new
                {
                    name = "Frostmere", state = "active",
                    verdict = $"due (up 12.6 h), empty for {emptyMin} of 30 min",
                    upH = 12.6, memGB = 1.4, players = 0, who = Array.Empty<object>(),
                },
                EmberfallDemo(now),
            },
        });
    }

    /// <summary>
    /// The third demo hall cycles every 90 s: due and empty, tearing down, starting, then
    /// running again on a fresh hour.
    /// </summary>
    static object EmberfallDemo(double t)
    {
        // The phases are 0 to 30 s due and empty, 30 to 40 s deactivating, 40 to 45 s activating,
        // then 45 to 90 s running from zero uptime.
        double phase = t % 90;
        if (phase < 30)
        {
            // phase / 10 is 0, 1 or 2, so the empty time reads 26, 27 or 28 of 30.
            return new { name = "Emberfall", state = "active", verdict = $"due (up 12.4 h), empty for {26 + (int)(phase / 10)} of 30 min", upH = 12.4, memGB = 4.1, players = 0, who = Array.Empty<object>() };
        }
        if (phase < 40)
        {
            return new { name = "Emberfall", state = "deactivating", verdict = "due (up 12.5 h), empty for 30 of 30 min" };
        }
        if (phase < 45)
        {
            return new { name = "Emberfall", state = "activating", verdict = "" };
        }
        // Uptime tops out at 45 s, which is 0.0125 h.
        return new { name = "Emberfall", state = "active", verdict = "not due: up 0.0 h of 12 h, using 1.2 GB of 12 GB", upH = (phase - 45) / 3600, memGB = 1.2, players = 0, who = Array.Empty<object>() };
    }

    /// <summary>
    /// Ask the heap to come home and the working set to shrink, after the window leaves the
    /// screen (WPF never hands that memory back on its own).
    /// </summary>
    static void LetGo()
    {
        // The collection is blocking and compacting on the UI thread, so the window pauses
        // briefly.
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
        try
        {
            using var self = Process.GetCurrentProcess();
            SetProcessWorkingSetSize(self.Handle, -1, -1);
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }
    }

    void RoundCorners()                                          // Win11: real rounded corners
    {
        int pref = 2;                                            // DWMWCP_ROUND
        try
        {
            // Attribute 33 is the corner preference, and 4 is the size in bytes of pref. The
            // HRESULT is not checked, so a refused attribute leaves only the XAML border's
            // rounding.
            DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(this).Handle, 33, ref pref, 4);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            // Older Windows: no rounded corners from the system.
        }
    }

    void Place()
    {
        Rect area = SystemParameters.WorkArea;                   // excludes the taskbar
        // Width is 360 from the XAML, so on a work area whose right edge is at 1920 the default
        // left is 1544.
        double left = _set.Left ?? (area.Right - Width - 16);
        double top = _set.Top ?? (area.Top + 16);

        // A remembered place beyond every screen (a monitor since unplugged) falls back to the
        // default corner.
        bool visible =
            left + 60 > SystemParameters.VirtualScreenLeft &&
            top + 20 > SystemParameters.VirtualScreenTop &&
            left + 60 < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth &&
            top + 60 < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight;

        Left = visible ? left : area.Right - Width - 16;
        Top = visible ? top : area.Top + 16;
    }

    void KeepPlace()
    {
        // Left and Top are NaN until the window has been placed.
        if (!double.IsFinite(Left) || !double.IsFinite(Top))
        {
            return;                              // never save a position that is not set
        }

        _set.Left = Left;
        _set.Top = Top;
        _set.SaveOnly(nameof(Settings.Left), nameof(Settings.Top));
    }

    void ToggleShown()
    {
        if (IsVisible)
        {
            Hide();
        }
        else
        {
            Show();
            Activate();
        }
    }

    void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_leaving)
        {
            return;
        }

        e.Cancel = true;                         // back to the tray, still running
        Hide();
    }

    /// <summary>Real exit, from the menus only (keeps the watch watching).</summary>
    internal void Leave()
    {
        // This is set first, so the Closing raised by Shutdown is not turned back into a hide.
        _leaving = true;
        KeepPlace();
        StopFeeds();
        if (_tray is not null)
        {
            _tray.Visible = false;               // else the icon lingers in the tray
            _tray.Dispose();
        }
        _trayIcon?.Dispose();
        Application.Current.Shutdown();
    }

    /// <summary>The backdrop brush (an embedded picture), or none (plain night).</summary>
    void ApplyBackdrop()
    {
        // An unknown key finds no resource and falls back to plain night.
        BitmapImage? pic = _set.Backdrop == "none" ? null : LoadImage("assets.backdrop-" + _set.Backdrop + ".jpg", 760);

        Backdrop.Fill = pic is null ? null
                      : new ImageBrush(pic) { Stretch = Stretch.UniformToFill, AlignmentY = AlignmentY.Top };

        // The aurora ellipses stand in only when there is no picture.
        Aurora1.Visibility = Aurora2.Visibility = pic is null ? Visibility.Visible : Visibility.Collapsed;
    }

    void ChooseBackdrop(string key)
    {
        _set.Backdrop = key;
        _set.SaveOnly(nameof(Settings.Backdrop));
        ApplyBackdrop();
    }

    /// <summary>Read one picture embedded in the executable.</summary>
    static BitmapImage? LoadImage(string resource, int width)
    {
        using Stream? stream = typeof(MainWindow).Assembly.GetManifestResourceStream(resource);
        if (stream is null)
        {
            return null;                         // a missing dev file must not crash the watch
        }

        var img = new BitmapImage();
        img.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the stream can close on return. Freeze
        // makes the image immutable and usable from any thread.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.DecodePixelWidth = width;            // decode at display size, not the native one
        img.StreamSource = stream;
        img.EndInit();
        img.Freeze();
        return img;
    }

    // Start with Windows (in the tray) == presence of this run value.
    static bool Autostart
    {
        get { using Win32.RegistryKey? k = Win32.Registry.CurrentUser.OpenSubKey(RunKey); return k?.GetValue(RunName) is not null; }
        set
        {
            using Win32.RegistryKey? k = Win32.Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            if (k is null)
            {
                return;
            }

            if (value)
            {
                k.SetValue(RunName, "\"" + Environment.ProcessPath + "\" --tray");   // quoted: install path may hold spaces
            }
            else
            {
                k.DeleteValue(RunName, throwOnMissingValue: false);
            }
        }
    }

    /// <summary>Rewrite the entry if its path no longer exists (the exe moved).</summary>
    static void KeepAutostartTrue()
    {
        try
        {
            using Win32.RegistryKey? k = Win32.Registry.CurrentUser.OpenSubKey(RunKey);
            // With no value there is nothing to repair, so autostart that is off stays off.
            if (k?.GetValue(RunName) is not string v)
            {
                return;
            }
            // A quoted command keeps everything up to the closing quote; an unquoted one is cut at
            // the first space. For example, "C:\a b\w.exe" --tray gives C:\a b\w.exe.
            string path = v.StartsWith('"') ? v[1..].Split('"')[0] : v.Split(' ')[0];
            if (!File.Exists(path))
            {
                // The entry is rewritten with the current executable path and --tray.
                Autostart = true;
            }
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // AppLocker / corporate GPO or an unreadable key: not worth a dialog at startup.
        }
    }

    void ToggleNotify()
    {
        _set.Notify = !_set.Notify;
        _set.SaveOnly(nameof(Settings.Notify));
    }

    void ToggleTopmost()
    {
        _set.Topmost = Topmost = !Topmost;
        _set.SaveOnly(nameof(Settings.Topmost));
    }

    /// <summary>
    /// The first start without a realm: open Manage realms when the window is showing,
    /// otherwise a tray balloon points the way.
    /// </summary>
    void FirstRealms()
    {
        if (IsVisible)
        {
            OpenRealms();
            return;
        }

        _tray?.ShowBalloonTip(10000, "Watchy McRealmface",
            "No realm yet. Right-click this icon and choose Realms to add your server.",
            Forms.ToolTipIcon.Info);
    }

    /// <summary>Realms…: the window, and a reconnect only when something changed.</summary>
    void OpenRealms()
    {
        // WPF refuses an Owner that has never been shown. A hidden watch therefore leaves the
        // dialog unowned, and Topmost keeps it above the watch.
        var win = new RealmsWindow(_set) { Topmost = true };   // above the always-on-top watch
        if (IsVisible)
        {
            win.Owner = this;
        }
        win.ShowDialog();

        if (win.Saved)
        {
            Reconnect();
        }
    }

    /// <summary>Open the settings file for an emergency hand edit.</summary>
    void OpenSettings()
    {
        if (!File.Exists(Settings.FilePath))
        {
            _set.Save();                         // make it exist so the editor has something to open
        }

        string notepad = Path.Combine(Environment.SystemDirectory, "notepad.exe");
        try
        {
            Process.Start(new ProcessStartInfo(notepad) { ArgumentList = { Settings.FilePath }, UseShellExecute = false });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            try
            {
                string explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                Process.Start(new ProcessStartInfo(explorer) { ArgumentList = { "/select," + Settings.FilePath }, UseShellExecute = false });
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
        }
    }

    /// <summary>
    /// The key is both the saved setting and part of the embedded resource name; "none" means no
    /// picture.
    /// </summary>
    internal static readonly (string Key, string Label)[] Backdrops =
    [
        ("aurora-fjord", "Aurora fjord"),
        ("longship", "Longship"),
        ("mead-hall", "Mead hall"),
        ("runestones", "Runestones"),
        ("world-tree", "World tree"),
        ("mountain-forge", "Mountain forge"),
        ("valhalla", "Valhalla"),
        ("none", "None (plain night)"),
    ];

    const int MaxHalls = 12;             // at most this many cards
    const int MaxWho = 100;              // at most this many players read per server

    /// <summary>
    /// The window's own menu, right-clicking the dark part: everything the tray menu offers,
    /// for the times the tray icon is hidden away among the arrows.
    /// </summary>
    ContextMenu BuildMenu()
    {
        var menu = new ContextMenu();

        MenuItem Item(string text, Action act)
        {
            var item = new MenuItem { Header = text };
            item.Click += (_, _) => act();
            menu.Items.Add(item);
            return item;
        }

        Item("Hide to the tray", Hide);

        var top = Item("Always on top", ToggleTopmost);
        var auto = Item("Start with Windows (in the tray)", () => Autostart = !Autostart);
        var notify = Item("Restart notifications", ToggleNotify);

        var backdrop = new MenuItem { Header = "Backdrop" };
        foreach ((string key, string label) in Backdrops)
        {
            var item = new MenuItem { Header = label, Tag = key };
            item.Click += (_, _) => ChooseBackdrop(key);
            backdrop.Items.Add(item);
        }
        menu.Items.Add(backdrop);

        Item("Reconnect now", Reconnect);
        Item("Realms (add, edit, remove)", OpenRealms);
        Item("Open the settings file", OpenSettings);
        menu.Items.Add(new Separator());
        Item("Exit", Leave);

        // The checkmarks are refreshed on every open, because both menus and the registry can
        // change these states.
        menu.Opened += (_, _) =>
        {
            top.IsChecked = Topmost;
            auto.IsChecked = Autostart;
            notify.IsChecked = _set.Notify;
            foreach (MenuItem choice in backdrop.Items)
            {
                choice.IsChecked = choice.Tag as string == _set.Backdrop;
            }
        };

        return menu;
    }

    // ---- tray ---------------------------------------------------------

    // The shield artwork (embedded assets.icon-256.png), loaded once for every repaint in this
    // process, and null when the embedded copy is missing: the tray then shows only the mood dot.
    // The stream stays open for the image's lifetime, as GDI+ requires.
    static readonly Lazy<System.Drawing.Image?> TrayArt = new(() =>
    {
        Stream? stream = typeof(MainWindow).Assembly.GetManifestResourceStream("assets.icon-256.png");
        return stream is null ? null : System.Drawing.Image.FromStream(stream);
    });

    void SetupTray()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Show or hide", null, (_, _) => ToggleShown());

        var top = new Forms.ToolStripMenuItem("Always on top", null, (_, _) => ToggleTopmost());
        var auto = new Forms.ToolStripMenuItem("Start with Windows (in the tray)", null, (_, _) => Autostart = !Autostart);
        var notify = new Forms.ToolStripMenuItem("Restart notifications", null, (_, _) => ToggleNotify());

        menu.Items.Add(top);
        menu.Items.Add(auto);
        menu.Items.Add(notify);

        var backdrop = new Forms.ToolStripMenuItem("Backdrop");
        foreach ((string key, string label) in Backdrops)
        {
            backdrop.DropDownItems.Add(new Forms.ToolStripMenuItem(label, null, (_, _) => ChooseBackdrop(key)) { Tag = key });
        }
        menu.Items.Add(backdrop);

        menu.Items.Add("Reconnect now", null, (_, _) => Reconnect());
        // Showing the window first makes IsVisible true, so the dialog gets this window as its
        // Owner.
        menu.Items.Add("Realms (add, edit, remove)", null, (_, _) => { Show(); Activate(); OpenRealms(); });
        menu.Items.Add("Open the settings file", null, (_, _) => OpenSettings());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => Leave());

        menu.Opening += (_, _) =>
        {
            top.Checked = Topmost;
            auto.Checked = Autostart;
            notify.Checked = _set.Notify;
            foreach (Forms.ToolStripMenuItem p in backdrop.DropDownItems)
            {
                p.Checked = p.Tag as string == _set.Backdrop;
            }
        };

        _tray = new Forms.NotifyIcon { ContextMenuStrip = menu, Visible = true };
        _tray.BalloonTipClicked += (_, _) => { Show(); Activate(); };
        // Only a left click toggles; a right click opens the strip.
        _tray.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left)
        { ToggleShown(); } };

        SetTray("ash", "Watchy McRealmface: listening");
    }

    /// <summary>
    /// Repaint the tray icon only when its look changes; a redundant update sets only the
    /// tip text.
    /// </summary>
    void SetTray(string look, string tip)
    {
        if (_tray is null)
        {
            return;
        }

        // The tip is set before the look check, so counts stay current even when the colour does
        // not change.
        _tray.Text = tip.Length > 63 ? tip[..63] : tip;     // Win32 limit

        if (look == _trayLook)
        {
            return;
        }
        _trayLook = look;

        // Any other look, "ash" included, gets the grey dot.
        System.Drawing.Color colour = look switch
        {
            "gold" => System.Drawing.Color.FromArgb(0x63, 0xC7, 0xAD),
            "ember" => System.Drawing.Color.FromArgb(0xEA, 0x7A, 0x2E),
            "blood" => System.Drawing.Color.FromArgb(0xE0, 0x50, 0x48),
            _ => System.Drawing.Color.FromArgb(0x8A, 0x94, 0xA0),
        };

        // The slot is at least 16 px.
        int px = Math.Max(16, Forms.SystemInformation.SmallIconSize.Width);   // the tray's own slot size
        using var bmp = new System.Drawing.Bitmap(px, px, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(System.Drawing.Color.Transparent);

            // The shield fills the slot, then the mood dot sits in the bottom-right corner over
            // it, with a dark ring so it reads against the shield.
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            if (TrayArt.Value is { } art)
            {
                g.DrawImage(art, 0, 0, px, px);
            }

            // The dot's box is 42% of the slot in the bottom-right corner. At px = 16: d = 6.72, x
            // = y = 9.28. The dark ring runs from 8.28 to exactly 16, and the coloured dot is
            // inset 0.8 px with a size of 4.12.
            float d = px * 0.42f, x = px - d, y = px - d;
            using var ring = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(0x0A, 0x0F, 0x15));
            using var dot = new System.Drawing.SolidBrush(colour);
            g.FillEllipse(ring, x - 1f, y - 1f, d + 1f, d + 1f);
            g.FillEllipse(dot, x + px * 0.05f, y + px * 0.05f, d - px * 0.1f - 1f, d - px * 0.1f - 1f);
        }

        // GetHicon makes a new GDI icon handle on every repaint. Icon.FromHandle does not take
        // ownership of it, so the clone is what the tray keeps, and the raw handle is destroyed
        // here so repaints do not pile up handles.
        IntPtr h = bmp.GetHicon();
        var fresh = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(h).Clone();
        DestroyIcon(h);

        // The old icon is disposed only after the tray holds the new one, so the tray never points
        // at a disposed icon.
        System.Drawing.Icon? old = _trayIcon;
        _tray.Icon = _trayIcon = fresh;
        old?.Dispose();
    }

    /// <summary>
    /// Render the demo to a PNG at twice the resolution, optionally with one card opened.
    /// </summary>
    internal void Snapshot(string path, int open = 0)
    {
        ShowWord("demo", Demo());

        if (open >= 0 && open < _cards.Count)
        {
            // Open one card the way a click would.
            var click = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
            {
                RoutedEvent = UIElement.MouseLeftButtonUpEvent,
            };
            // This raises the same routed event that ends a real click.
            _cards[open].Card.RaiseEvent(click);
        }

        var content = (FrameworkElement)Content;
        // The window may never have been shown, so layout is run by hand with unlimited height.
        // SizeToContent decides the real height.
        content.Measure(new Size(Width, double.PositiveInfinity));
        content.Arrange(new Rect(0, 0, Width, content.DesiredSize.Height));
        content.UpdateLayout();

        // 192 dpi is twice 96, so a 360-wide window gives a 720 px image.
        var bitmap = new RenderTargetBitmap((int)(Width * 2), (int)(content.ActualHeight * 2), 192, 192, PixelFormats.Pbgra32);
        bitmap.Render(content);

        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream file = File.Create(path);
        png.Save(file);
    }

    [DllImport("dwmapi.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("user32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern bool DestroyIcon(nint handle);

    [DllImport("kernel32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern bool SetProcessWorkingSetSize(nint process, nint min, nint max);   // -1/-1: empty it now
}
