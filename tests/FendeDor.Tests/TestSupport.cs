/*
 * Shared test helpers: a self-deleting temporary folder, a progress sink that records reports at
 * once on the reporting thread, and a factory for a fixed test driver package. unpackAsync uses
 * all three. It copies the bundled test archive into the folder, then runs a PackageExtractor
 * rooted in that folder's app and store subfolders.
 */
using System.Collections.Concurrent;
using FendeDor.Models;
using FendeDor.Services;

namespace FendeDor.Tests;

/// <summary>
/// A temporary folder removed after the test.
/// </summary>
internal sealed class TestFolder : IDisposable
{
    /// <summary>
    /// Each instance creates its own uniquely named folder as soon as it is constructed.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("fendedor-").FullName;

    /// <summary>
    /// For example, sub("app", "x") gives Path\app\x; nothing is created on disk.
    /// </summary>
    public string sub(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public void Dispose()
    {
        // Only IOException is swallowed, so a file still held open does not fail the test, while
        // other errors still surface.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

/// <summary>
/// Reports synchronously on the reporting thread, unlike Progress&lt;T&gt;.
/// </summary>
internal sealed class Recorder<T>(Action<T>? onReport = null) : IProgress<T>
{
    public ConcurrentQueue<T> Reports { get; } = new();

    public void Report(T value)
    {
        Reports.Enqueue(value);
        // The optional callback runs after the enqueue, so it already sees the new report in
        // Reports.
        onReport?.Invoke(value);
    }
}

internal static class TestPackage
{
    public static readonly string Source = Path.Combine(AppContext.BaseDirectory, "Data", "test-package.exe");

    public static DriverPackage package(string providerId = "nvidia")
        => new(providerId, "1", "Test", "576.52", "", "Game Ready", "", "DCH", true, "", new Uri("http://127.0.0.1/Windows/576.52/576.52-test.exe"), new Uri("http://127.0.0.1/"), "");

    public static PackageExtractor extractor(TestFolder folder)
        => new(folder.sub("app"), _ => { }, folder.sub("store"), path => Directory.CreateDirectory(path));

    /// <summary>
    /// The test package unpacked the way the program prepares it, under folder/store.
    /// </summary>
    public static async Task<PackageExtractionResult> unpackAsync(TestFolder folder)
    {
        var archive = folder.sub("576.52-test.exe");
        // The copy overwrites any earlier one, so each test extracts its own archive and the
        // bundled source is never touched.
        File.Copy(Source, archive, true);
        return await extractor(folder).ExtractAsync(package(), archive, new Recorder<PackageExtractionProgress>(), CancellationToken.None);
    }
}
