using System.Diagnostics;
using System.IO;
using System.Net.Http;
using FendeDor.Models;

namespace FendeDor.Services;

public sealed record DriverDownloadProgress(long BytesReceived, long? TotalBytes, double BytesPerSecond);

public sealed record DriverDownloadResult(string Path, bool Reused);

public interface IDriverDownloader
{
    Task<DriverDownloadResult> DownloadAsync(DriverPackage package, IProgress<DriverDownloadProgress> progress, CancellationToken token);
}

/// <summary>
/// Saves packages into the Data folder beside the executable, the folder PackageExtractor also
/// names. Its own HttpClient has no overall timeout, since a package is about 1 GB.
/// </summary>
public sealed class DriverDownloader : IDriverDownloader, IDisposable
{
    private readonly string dataDirectory;
    private readonly HttpClient client;

    /// <summary>
    /// A null handler means the client's own default handler; a given handler stays the caller's.
    /// </summary>
    public DriverDownloader(string applicationDirectory, HttpMessageHandler? handler)
    {
        dataDirectory = Path.Combine(Path.GetFullPath(applicationDirectory), "Data");
        client = handler is null ? new HttpClient() : new HttpClient(handler, false);
        client.Timeout = Timeout.InfiniteTimeSpan;
        client.DefaultRequestHeaders.UserAgent.ParseAdd("FendeDor/1.0");
    }

    public async Task<DriverDownloadResult> DownloadAsync(DriverPackage package, IProgress<DriverDownloadProgress> progress, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(package);
        // The last segment, unescaped, as the window shows it: ".../576.52/576.52-desktop%20a.exe"
        // gives "576.52-desktop a.exe". It must be a plain file name, so it cannot leave Data.
        var fileName = Uri.UnescapeDataString(package.DownloadUri.Segments.LastOrDefault() ?? "");
        if (fileName.Length == 0 || fileName is "." or ".." || fileName != Path.GetFileName(fileName)
            || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || fileName.Contains('\\'))
            throw new InvalidDataException("다운로드 파일 이름이 올바르지 않습니다: " + fileName);
        Directory.CreateDirectory(dataDirectory);
        var path = Path.Combine(dataDirectory, fileName);

        using var response = await client.GetAsync(package.DownloadUri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"다운로드 서버 응답 오류 / {(int)response.StatusCode} {response.ReasonPhrase}", null, response.StatusCode);
        var total = response.Content.Headers.ContentLength;
        // Only the headers were read; disposing the response drops the body untransferred.
        if (total is { } length && File.Exists(path) && new FileInfo(path).Length == length)
            return new(path, true);

        var partial = path + ".part";
        try
        {
            await using (var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
            await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous))
            {
                var buffer = new byte[1024 * 1024];
                var timer = Stopwatch.StartNew();
                var lastReport = TimeSpan.FromSeconds(-1);
                long received = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                    received += read;
                    // At most every 200 ms, and always for the last bytes of a known total.
                    if (received == total || timer.Elapsed - lastReport >= TimeSpan.FromMilliseconds(200))
                    {
                        progress.Report(new(received, total, received / Math.Max(timer.Elapsed.TotalSeconds, 0.001)));
                        lastReport = timer.Elapsed;
                    }
                }
                if (total is { } expected && received != expected)
                    throw new IOException($"다운로드가 완료되지 않았습니다 / {received:N0} / {expected:N0} bytes");
            }
            File.Move(partial, path, true);
            return new(path, false);
        }
        finally
        {
            // After a successful move this finds nothing; after a cancel or failure it removes the
            // partial file, so no unfinished file remains under the final name or beside it.
            try { File.Delete(partial); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    public void Dispose() => client.Dispose();
}
