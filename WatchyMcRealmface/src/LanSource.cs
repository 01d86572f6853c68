using System.IO;

namespace WatchyMcRealmface;

/// <summary>
/// A folder the plugin writes to, as a share on the LAN or on this machine: reads status.json
/// there and drops the request files there.
/// </summary>
internal sealed class LanSource : PolledSource
{
    private readonly RealmSetting _r;

    public LanSource(RealmSetting r, int beatSec) : base(beatSec) => _r = r;

    public override string Key => "lan:" + _r.Address;
    public override string Label => _r.Name.Length > 0 ? _r.Name : _r.Address;

    public override bool CanRestart => true;

    public override async Task<string> Drop(string file, string body)
    {
        try
        {
            await File.WriteAllTextAsync(Path.Combine(_r.Address.Trim(), file), body);
            return "";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return Short(e);
        }
    }

    protected override Task<string> Read(CancellationToken stop) =>
        File.ReadAllTextAsync(Path.Combine(_r.Address.Trim(), "status.json"), stop);
}
