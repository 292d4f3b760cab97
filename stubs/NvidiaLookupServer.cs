// Stand-in for NVIDIA's driver lookup service and its download server, which can't be reached
// here. An HttpListener on 127.0.0.1 (a free port) answers the lookup request that NvidiaProvider
// sends, in the service's answer format, from the driver .exe files in a folder it is given, and
// serves those files for download with Content-Length. Studio packages are the files named with
// "-nsd-"; version, size and date come from each file.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace FendeDor.Stubs;

internal sealed class NvidiaLookupServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string folder;

    public NvidiaLookupServer(string folder)
    {
        this.folder = folder;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Address = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(Address.AbsoluteUri);
        listener.Start();
        _ = Task.Run(serveAsync);
    }

    public Uri Address { get; }

    public Uri LookupAddress => new(Address, "services_toolkit/services/com/nvidia/services/AjaxDriverService.php");

    private async Task serveAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => handle(context));
        }
    }

    private void handle(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var path = context.Request.Url!.AbsolutePath;
            if (path == LookupAddress.AbsolutePath)
            {
                var body = Encoding.UTF8.GetBytes(lookup(context.Request.QueryString));
                response.ContentType = "application/json";
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body);
                return;
            }
            // Downloads sit at /Windows/{version}/{file name}.
            var file = Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(path)));
            if (!path.StartsWith("/Windows/", StringComparison.Ordinal) || !File.Exists(file))
            {
                response.StatusCode = 404;
                return;
            }
            using var input = File.OpenRead(file);
            response.ContentLength64 = input.Length;
            input.CopyTo(response.OutputStream);
        }
        catch (Exception exception) when (exception is HttpListenerException or IOException or ObjectDisposedException)
        {
            // The client went away, e.g. a reused download that read only the headers.
        }
        finally
        {
            try { response.Close(); } catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// The newest file of the asked kind (upCRD=1: Studio) by the version that starts its name,
    /// e.g. "576.52-desktop-win10-win11-64bit-international-nsd-dch-whql.exe".
    /// </summary>
    private string lookup(System.Collections.Specialized.NameValueCollection query)
    {
        var studio = query["upCRD"] == "1";
        var file = Directory.GetFiles(folder, "*.exe")
            .Where(path => Path.GetFileName(path).Contains("-nsd-", StringComparison.OrdinalIgnoreCase) == studio)
            .OrderByDescending(path => Version.TryParse(Path.GetFileName(path).Split('-')[0], out var version) ? version : new Version())
            .FirstOrDefault();
        if (file is null) return JsonSerializer.Serialize(new { Success = "0", IDS = Array.Empty<object>() });
        var info = new FileInfo(file);
        var version = info.Name.Split('-')[0];
        string language;
        try { language = CultureInfo.GetCultureInfo(int.Parse(query["languageCode"] ?? "1033", CultureInfo.InvariantCulture)).EnglishName; }
        catch (Exception exception) when (exception is CultureNotFoundException or FormatException) { language = query["languageCode"] ?? ""; }
        var downloadInfo = new Dictionary<string, string>
        {
            ["Success"] = "1",
            ["ID"] = (studio ? "2" : "1") + version.Replace(".", ""),
            ["Name"] = Uri.EscapeDataString(studio ? "NVIDIA Studio Driver" : "GeForce Game Ready Driver"),
            ["Version"] = version,
            ["ReleaseDateTime"] = info.LastWriteTimeUtc.ToString("ddd MMM d, yyyy", CultureInfo.InvariantCulture),
            ["LanguageName"] = language,
            ["IsWHQL"] = query["isWHQL"] ?? "0",
            ["DownloadURL"] = new Uri(Address, $"Windows/{version}/{Uri.EscapeDataString(info.Name)}").AbsoluteUri,
            ["DetailsURL"] = new Uri(Address, $"drivers/details/{version}").AbsoluteUri,
            ["DownloadURLFileSize"] = $"{info.Length / 1_000_000.0:N2} MB",
            ["OSName"] = query["osID"] == "57" ? "Windows 10 64-bit" : "osID " + query["osID"],
        };
        return JsonSerializer.Serialize(new { Success = "1", IDS = new[] { new { downloadInfo } } });
    }

    public void Dispose() => listener.Close();
}
