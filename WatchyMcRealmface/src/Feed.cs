using System.Net.Http;

namespace WatchyMcRealmface;

/// <summary>
/// The default hall: the restart watcher's status document over HTTP, GET http://host/. It only
/// watches; it cannot ask the server for anything.
/// </summary>
internal sealed class Feed : PolledSource
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly string _host;

    public Feed(string host, int beatSec) : base(beatSec) => _host = host.Trim();

    public override string Key => "http:" + _host;
    public override string Label => _host;

    // A host given with its own scheme is used as it is.
    private string Url => _host.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                          || _host.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
        ? _host : "http://" + _host + "/";

    public override bool CanRestart => false;
    public override Task<string> Drop(string file, string body) =>
        Task.FromResult("this hall is only watched over HTTP: it takes no requests");

    protected override async Task<string> Read(CancellationToken stop)
    {
        using var answer = await Http.GetAsync(Url, stop);
        if (!answer.IsSuccessStatusCode)
            throw new HttpRequestException($"HTTP {(int)answer.StatusCode} {answer.ReasonPhrase}");
        return await answer.Content.ReadAsStringAsync(stop);
    }
}
