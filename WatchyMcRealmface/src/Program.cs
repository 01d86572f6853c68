using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace WatchyMcRealmface;

/// <summary>
/// The start. --selftest FILE runs the herald's checks; --snapshot FILE [N] and --picture FILE
/// render the demo to a PNG; otherwise the watch runs, one instance only (--demo: the demo show,
/// --tray: start hidden in the tray, as the autostart entry does).
/// </summary>
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        string? Arg(int i) => args.Length > i ? args[i] : null;

        if (Arg(0) == "--selftest" && Arg(1) is { } report)
        {
            return Herald.SelfTest(report);
        }

        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

        if (Arg(0) == "--snapshot" && Arg(1) is { } snapshot)
        {
            MainWindow.DemoClock = 1_700_000_000;
            new MainWindow(new Settings(), demo: true, quiet: true)
                .Snapshot(snapshot, Arg(2) is { } n ? int.Parse(n, CultureInfo.InvariantCulture) : 0);
            return 0;
        }

        if (Arg(0) == "--picture" && Arg(1) is { } picture)
        {
            // The Manage window of the demo's first hall, over a source that is never started.
            MainWindow.DemoClock = 1_700_000_000;
            using var demo = JsonDocument.Parse(MainWindow.Demo());
            Server hall = MainWindow.ReadServer(demo.RootElement.GetProperty("servers")[0]);
            var source = new LanSource(new RealmSetting { Name = hall.Name, Kind = "lan", Address = Path.GetTempPath() }, 15);
            ControlWindow.Picture(new ControlWindow(source, hall, _ => { }), picture);
            return 0;
        }

        // One watch at a time: a second start asks the first to show itself, and leaves.
        using var signal = new EventWaitHandle(false, EventResetMode.AutoReset, MainWindow.ShowSignal, out bool first);
        if (!first)
        {
            signal.Set();
            return 0;
        }

        var window = new MainWindow(Settings.Load(), demo: args.Contains("--demo"), quiet: false);
        window.ListenForShow(signal);
        if (!args.Contains("--tray"))
        {
            window.Show();
        }
        return app.Run();
    }
}
