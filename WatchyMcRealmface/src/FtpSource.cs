using System.Globalization;
using System.IO;
using System.Text;
using FluentFTP;

namespace WatchyMcRealmface;

/// <summary>
/// A server host's FTP login: reads status.json in the plugin's folder, and drops the request
/// files there. The address is host[:port][/folder]; the folder is where the plugin writes,
/// BepInEx/config/RebootyMcRealmface unless the address names another.
/// </summary>
internal sealed class FtpSource : PolledSource
{
    private const string PluginFolder = "BepInEx/config/RebootyMcRealmface";
    private readonly RealmSetting _r;
    private readonly string _host;
    private readonly int _port = 21;
    private readonly string _folder = PluginFolder;

    public FtpSource(RealmSetting r, int beatSec) : base(beatSec)
    {
        _r = r;
        var a = r.Address.Trim();
        int slash = a.IndexOf('/');
        if (slash >= 0)
        {
            var folder = a[(slash + 1)..].Trim('/');
            if (folder.Length > 0) _folder = folder;
            a = a[..slash];
        }
        int colon = a.LastIndexOf(':');
        if (colon > 0 && int.TryParse(a[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int port))
        {
            _port = port;
            a = a[..colon];
        }
        _host = a;
    }

    public override string Key => "ftp:" + _r.Address;
    public override string Label => _r.Name.Length > 0 ? _r.Name : _r.Address;

    public override bool CanRestart => true;

    public override async Task<string> Drop(string file, string body)
    {
        try
        {
            await using var ftp = await Connect(CancellationToken.None);
            var status = await ftp.UploadBytes(Encoding.UTF8.GetBytes(body), _folder + "/" + file, FtpRemoteExists.Overwrite);
            return status == FtpStatus.Success ? "" : "the upload of " + file + " failed";
        }
        catch (Exception e)
        {
            // FluentFTP wraps the server's own reason; the innermost message is that reason.
            return Short(e.GetBaseException());
        }
    }

    protected override async Task<string> Read(CancellationToken stop)
    {
        try
        {
            await using var ftp = await Connect(stop);
            var bytes = await ftp.DownloadBytes(_folder + "/status.json", stop)
                        ?? throw new FileNotFoundException("no status.json in " + _folder);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception e) when (e.InnerException is not null)
        {
            throw e.GetBaseException();
        }
    }

    private async Task<AsyncFtpClient> Connect(CancellationToken stop)
    {
        var ftp = new AsyncFtpClient(_host, _r.User, _r.Password, _port);
        try
        {
            await ftp.Connect(stop);
            return ftp;
        }
        catch
        {
            await ftp.DisposeAsync();
            throw;
        }
    }
}
