using System.Diagnostics;
using System.IO;
using FendeDor.Models;
using SharpCompress.Readers;

namespace FendeDor.Interop;

/// <summary>
/// Reads the 7z archive inside a self-extracting package (LZMA2, BCJ2) through SharpCompress. The
/// stream stays the caller's: it is read from position 0 and left open.
/// </summary>
internal sealed class SevenZipArchive : IDisposable
{
    private readonly SharpCompress.Archives.SevenZip.SevenZipArchive archive;
    private readonly Action<string> log;

    public SevenZipArchive(Stream stream, Action<string> log, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        this.log = log;
        stream.Position = 0;
        // LookForHeader skips the executable stub in front of the archive.
        archive = SharpCompress.Archives.SevenZip.SevenZipArchive.Open(stream, new ReaderOptions { LookForHeader = true, LeaveStreamOpen = true });
    }

    /// <summary>
    /// Gives one relative form with the platform's separator: "Display.Driver/a/../nv.inf" gives
    /// "Display.Driver\nv.inf" on Windows. Empty, rooted, drive-relative or invalid names, and names
    /// that leave root through "..", throw InvalidDataException.
    /// </summary>
    public static string validateRelativePath(string path, string root)
    {
        var normalized = (path ?? "").Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(normalized) || Path.IsPathRooted(normalized) || normalized.Contains(':')
            || normalized.IndexOfAny(Path.GetInvalidPathChars()) >= 0
            || normalized.Split(Path.DirectorySeparatorChar).Any(part => part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            throw new InvalidDataException("압축 파일 경로가 올바르지 않습니다: " + path);
        var rootPath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(rootPath, normalized)).TrimEnd(Path.DirectorySeparatorChar);
        if (!full.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase) || full.Length == rootPath.Length)
            throw new InvalidDataException("압축 해제 폴더를 벗어나는 경로입니다: " + path);
        return full[rootPath.Length..];
    }

    /// <summary>
    /// Every entry, validated against target; two names that differ only in case would land on one
    /// file on Windows, so they are refused.
    /// </summary>
    public Task<IReadOnlyList<ArchiveEntry>> listAsync(string target, CancellationToken token)
    {
        var entries = new List<ArchiveEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            token.ThrowIfCancellationRequested();
            var path = validateRelativePath(entry.Key ?? "", target);
            if (!seen.Add(path))
                throw new InvalidDataException("압축 파일에 중복된 경로가 있습니다: " + entry.Key);
            entries.Add(new ArchiveEntry(path, entry.IsDirectory ? 0 : entry.Size, entry.IsDirectory));
        }
        return Task.FromResult<IReadOnlyList<ArchiveEntry>>(entries);
    }

    /// <summary>
    /// Writes every entry under target in archive order, creating folders too, and reports byte
    /// progress at most every 100 ms. Files are created new, so nothing existing is overwritten.
    /// </summary>
    public async Task extractAsync(string target, IProgress<PackageExtractionProgress> progress, CancellationToken token)
    {
        long total = archive.Entries.Where(entry => !entry.IsDirectory).Sum(entry => entry.Size), done = 0;
        var buffer = new byte[1024 * 1024];
        var timer = Stopwatch.StartNew();
        var lastReport = TimeSpan.FromSeconds(-1);
        var files = 0;
        using var reader = archive.ExtractAllEntries();
        while (reader.MoveToNextEntry())
        {
            token.ThrowIfCancellationRequested();
            var path = Path.Combine(target, validateRelativePath(reader.Entry.Key ?? "", target));
            if (reader.Entry.IsDirectory)
            {
                Directory.CreateDirectory(path);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using var input = reader.OpenEntryStream();
            await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous);
            int read;
            while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                done += read;
                if (timer.Elapsed - lastReport >= TimeSpan.FromMilliseconds(100))
                {
                    progress.Report(new PackageExtractionProgress("압축 해제 중", total > 0 ? done * 100.0 / total : null, total));
                    lastReport = timer.Elapsed;
                }
            }
            files++;
        }
        log($"압축 해제 기록 / 파일 {files:N0}개 / {done / 1_000_000.0:N1} MB");
        progress.Report(new PackageExtractionProgress("압축 해제 중", 100, total));
    }

    public void Dispose() => archive.Dispose();
}
