using System.Globalization;

namespace WatchyMcRealmface;

/// <summary>
/// A source that reads the restart watcher's status document once a beat, and asks for a
/// restart by dropping the plugin's request files where it reads.
/// A beat that cannot be read raises Lost with the reason, and the loop tries again.
/// </summary>
internal abstract class PolledSource : ISource
{
    private readonly int _beat;
    private readonly CancellationTokenSource _stop = new();

    protected PolledSource(int beatSec) => _beat = Math.Max(10, beatSec);

    public abstract string Key { get; }
    public abstract string Label { get; }
    public event Action<string, string>? Word;
    public event Action<string, string>? Lost;

    public abstract bool CanRestart { get; }
    public Task<string> RequestRestart(int minutes) =>
        Drop("restart-request.txt", minutes.ToString(CultureInfo.InvariantCulture));
    public Task<string> CancelRestart() => Drop("restart-cancel.txt", "");
    public abstract Task<string> Drop(string file, string body);

    public void Start() => Task.Run(Loop);
    public void Stop() => _stop.Cancel();

    /// <summary>The status document, or an exception that says why there is none.</summary>
    protected abstract Task<string> Read(CancellationToken stop);

    private async Task Loop()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                Word?.Invoke(Key, await Read(_stop.Token));
            }
            catch (Exception e)
            {
                // A read cut short by Stop is not a lost source.
                if (!_stop.IsCancellationRequested) Lost?.Invoke(Key, Short(e));
            }
            try { await Task.Delay(_beat * 1000, _stop.Token); }
            catch (OperationCanceledException) { }
        }
    }

    protected static string Short(Exception e) =>
        e.Message.Length <= 120 ? e.Message : e.Message[..120];
}
