/*
 * Tests NvidiaProvider and DriverDownloader against the local lookup server. serve writes files of
 * the given names and lengths into a folder and starts a server over it. The provider's lookups
 * then yield one package per kind, or a warning when a kind has no file. The downloader saves into
 * app/Data, reuses an existing file, reports a 404, and leaves nothing behind when cancelled.
 */
using System.Net.Http;
using FendeDor.Providers;
using FendeDor.Services;
using FendeDor.Stubs;

namespace FendeDor.Tests;

public class ProviderAndDownloadTests
{
    /// <summary>
    /// The two names differ only by "-nsd-", which the server uses to tell Studio from Game Ready.
    /// </summary>
    private const string gameReady = "576.52-desktop-win10-win11-64bit-international-dch-whql.exe";
    private const string studio = "576.52-desktop-win10-win11-64bit-international-nsd-dch-whql.exe";

    /// <summary>
    /// The stand-in server over a folder holding the given driver files.
    /// </summary>
    private static NvidiaLookupServer serve(TestFolder folder, params (string Name, int Length)[] files)
    {
        Directory.CreateDirectory(folder.sub("server"));
        foreach (var (name, length) in files)
            File.WriteAllBytes(folder.sub("server", name), Enumerable.Range(0, length).Select(index => (byte)(index * 7)).ToArray());
        return new NvidiaLookupServer(folder.sub("server"));
    }

    [Fact]
    public async Task GameReadyAndStudioFilesGiveTwoPackages()
    {
        using var folder = new TestFolder();
        using var server = serve(folder, (gameReady, 1000), (studio, 2000));
        using var client = new HttpClient();

        var result = await new NvidiaProvider(client, server.LookupAddress).FindPackagesAsync(CancellationToken.None);

        Assert.Empty(result.Warnings);
        Assert.Equal(["Game Ready", "Studio"], result.Packages.Select(package => package.Kind));
        var first = result.Packages[0];
        Assert.Equal(("nvidia", "576.52", "GeForce Game Ready Driver", true, "DCH", "Windows 10 64-bit"),
            (first.ProviderId, first.Version, first.Name, first.IsWhql, first.PackageFormat, first.OperatingSystem));
        // The server builds download URLs as Windows/{version}/{file name} under its own address.
        Assert.Equal(new Uri(server.Address, "Windows/576.52/" + gameReady), first.DownloadUri);
        Assert.Equal(new Uri(server.Address, "Windows/576.52/" + studio), result.Packages[1].DownloadUri);
        Assert.NotEmpty(first.ReleaseDate);
        Assert.NotEmpty(first.FileSize);
    }

    [Fact]
    public async Task OneKindMissingGivesAWarningAndEveryLookupFailingThrows()
    {
        using var folder = new TestFolder();
        using var server = serve(folder, (gameReady, 1000));
        using var client = new HttpClient();

        var result = await new NvidiaProvider(client, server.LookupAddress).FindPackagesAsync(CancellationToken.None);
        Assert.Equal("Game Ready", Assert.Single(result.Packages).Kind);
        // With no Studio file the Studio lookup answers Success "0", which becomes a warning
        // instead of a failure.
        Assert.Contains("Studio", Assert.Single(result.Warnings));

        // The server treats "missing" as a download path outside /Windows/ and answers 404. Both
        // lookups fail, so the provider throws.
        await Assert.ThrowsAsync<HttpRequestException>(() => new NvidiaProvider(client, new Uri(server.Address, "missing")).FindPackagesAsync(CancellationToken.None));
    }

    [Fact]
    public async Task DownloadSavesTheFileThenReusesIt()
    {
        using var folder = new TestFolder();
        using var server = serve(folder, (gameReady, 3_500_000));
        using var downloader = new DriverDownloader(folder.sub("app"), null);
        var package = TestPackage.package() with { DownloadUri = new Uri(server.Address, "Windows/576.52/" + gameReady) };
        var progress = new Recorder<DriverDownloadProgress>();

        var first = await downloader.DownloadAsync(package, progress, CancellationToken.None);
        Assert.False(first.Reused);
        Assert.Equal(folder.sub("app", "Data", gameReady), first.Path);
        Assert.Equal(File.ReadAllBytes(folder.sub("server", gameReady)), File.ReadAllBytes(first.Path));
        var last = progress.Reports.Last();
        // The server sends Content-Length, so the last report's total equals the bytes received:
        // 3,500,000.
        Assert.Equal((3_500_000L, (long?)3_500_000L), (last.BytesReceived, last.TotalBytes));

        var second = await downloader.DownloadAsync(package, new Recorder<DriverDownloadProgress>(), CancellationToken.None);
        // The file now exists in app/Data, so the second call reuses it without downloading.
        Assert.True(second.Reused);

        var missing = package with { DownloadUri = new Uri(server.Address, "Windows/576.52/none.exe") };
        // The server has no none.exe and answers 404, which shows in the exception message.
        Assert.Contains("404", (await Assert.ThrowsAsync<HttpRequestException>(() => downloader.DownloadAsync(missing, progress, CancellationToken.None))).Message);
    }

    [Fact]
    public async Task CancelledDownloadLeavesNoFile()
    {
        using var folder = new TestFolder();
        // An 8 MB file, so the transfer is still running when the first progress report cancels
        // it.
        using var server = serve(folder, (gameReady, 8_000_000));
        using var downloader = new DriverDownloader(folder.sub("app"), null);
        using var cancel = new CancellationTokenSource();
        var package = TestPackage.package() with { DownloadUri = new Uri(server.Address, "Windows/576.52/" + gameReady) };

        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            downloader.DownloadAsync(package, new Recorder<DriverDownloadProgress>(_ => cancel.Cancel()), cancel.Token));

        // No partial file is left in app/Data after the cancel.
        Assert.Empty(Directory.GetFiles(folder.sub("app", "Data")));
    }
}
