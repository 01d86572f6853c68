namespace WatchyMcRealmface;

/// <summary>
/// One place the window gets its word from. Word carries the status document read, Lost the
/// reason it could not be read; both name the source by its Key. The requests answer "" when
/// sent, else the reason they were not.
/// </summary>
internal interface ISource
{
    string Key { get; }
    string Label { get; }
    event Action<string, string>? Word;
    event Action<string, string>? Lost;
    bool CanRestart { get; }
    Task<string> RequestRestart(int minutes);
    Task<string> CancelRestart();
    Task<string> Drop(string file, string body);
    void Start();
    void Stop();
}
