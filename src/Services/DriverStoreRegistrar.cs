using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using FendeDor.Interop;
using FendeDor.Models;

namespace FendeDor.Services;

public interface IDriverStoreRegistrar
{
    Task<IReadOnlyList<InfRegistrationProgress>> InspectAsync(PackageExtractionResult extraction, CancellationToken token);

    Task<DriverRegistrationResult> RegisterAsync(PackageExtractionResult extraction, IProgress<InfRegistrationProgress> progress, CancellationToken token);
}

/// <summary>
/// Registers unpacked INFs in the Windows Driver Store one at a time, then replaces each store
/// payload file that equals its unpacked counterpart with a hard link to it, so the package's
/// bytes are kept once.
/// </summary>
public sealed class DriverStoreRegistrar : IDriverStoreRegistrar
{
    private readonly Action<string> log;
    private readonly IDriverStore store;

    public DriverStoreRegistrar(Action<string> log) : this(log, new WindowsDriverStore()) { }

    internal DriverStoreRegistrar(Action<string> log, IDriverStore store)
    {
        this.log = log;
        this.store = store;
    }

    /// <summary>
    /// Reused, with ExistedBeforeRun, for an INF whose package is already in the store; Pending
    /// otherwise.
    /// </summary>
    public Task<IReadOnlyList<InfRegistrationProgress>> InspectAsync(PackageExtractionResult extraction, CancellationToken token) => Task.Run(() =>
    {
        var installed = storeInfPaths(token);
        return (IReadOnlyList<InfRegistrationProgress>)extraction.InfPaths.Select(path =>
        {
            token.ThrowIfCancellationRequested();
            var existing = findInstalled(installed, Path.Combine(extraction.DirectoryPath, path));
            return existing is { } found
                ? new InfRegistrationProgress(path, InfRegistrationState.Reused, found.Value, found.Key, true)
                : new InfRegistrationProgress(path, InfRegistrationState.Pending);
        }).ToArray();
    }, token);

    /// <summary>
    /// A cancel takes effect between INFs: the INF in progress is finished, the rest stay
    /// Pending and Cancelled is true. An error fails only its own INF.
    /// </summary>
    public Task<DriverRegistrationResult> RegisterAsync(PackageExtractionResult extraction, IProgress<InfRegistrationProgress> progress, CancellationToken token) => Task.Run(() =>
    {
        var items = extraction.InfPaths.Select(path => new InfRegistrationProgress(path, InfRegistrationState.Pending)).ToArray();
        var beforeRun = storeInfPaths(CancellationToken.None);
        var known = new Dictionary<string, string>(beforeRun, StringComparer.OrdinalIgnoreCase);
        var cancelled = false;
        for (var index = 0; index < items.Length; index++)
        {
            if (token.IsCancellationRequested)
            {
                cancelled = true;
                log($"INF 등록 중단 / 남은 INF {items.Length - index}개");
                break;
            }
            var path = items[index].RelativePath;
            progress.Report(items[index] = items[index] with { State = InfRegistrationState.Registering });
            progress.Report(items[index] = register(extraction, path, beforeRun, known));
        }
        return new DriverRegistrationResult(items, cancelled);
    });

    /// <summary>
    /// known holds the store's packages before the run plus those this run staged.
    /// </summary>
    private InfRegistrationProgress register(PackageExtractionResult extraction, string path, IReadOnlyDictionary<string, string> beforeRun, Dictionary<string, string> known)
    {
        var timer = Stopwatch.StartNew();
        var inf = Path.Combine(extraction.DirectoryPath, path);
        try
        {
            // A package staged earlier in this run (the same INF twice) is Reused without having
            // existed before the run.
            var existing = findInstalled(known, inf);
            string published, storeInfPath;
            var state = InfRegistrationState.Reused;
            if (existing is { } found) (published, storeInfPath) = (found.Key, found.Value);
            else
            {
                published = store.stage(inf);
                known[published] = storeInfPath = store.getStoreInfPath(published);
                state = InfRegistrationState.Registered;
            }
            log($"INF 등록 / {path} / {published} / {(state == InfRegistrationState.Registered ? "신규 등록" : "기존 패키지")} / {storeInfPath}");
            var sharing = share(storeInfPath, inf);
            log($"하드링크 공유 / {published} / 공유 {sharing.LinkedFiles}개 {sharing.LinkedBytes:N0} bytes / 별도 {sharing.SeparateFiles}개 {sharing.SeparateBytes:N0} bytes / 확인 불가 {sharing.UnmappedFiles}개");
            var result = new InfRegistrationProgress(path, state, storeInfPath, published, beforeRun.ContainsKey(published), timer.Elapsed, sharing);
            return sharing.HasLinks ? result : result with { State = InfRegistrationState.Failed, Error = "하드링크로 공유한 파일이 없습니다." };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception
            or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            log($"INF 등록 실패 / {path} / {exception.Message}");
            return new InfRegistrationProgress(path, InfRegistrationState.Failed, null, Elapsed: timer.Elapsed, Error: exception.Message);
        }
    }

    /// <summary>
    /// Each store file whose counterpart beside the unpacked INF has the same size and bytes is
    /// replaced by a hard link to that counterpart: the link is made beside it, then moved over it.
    /// Files that differ are counted separate, files with no counterpart unmapped.
    /// </summary>
    private PayloadSharingResult share(string storeInfPath, string inf)
    {
        var storeFolder = Path.GetDirectoryName(storeInfPath)!;
        var sourceFolder = Path.GetDirectoryName(inf)!;
        int linked = 0, separate = 0, unmapped = 0;
        long linkedBytes = 0, separateBytes = 0;
        foreach (var file in Directory.GetFiles(storeFolder, "*", SearchOption.AllDirectories))
        {
            var counterpart = Path.Combine(sourceFolder, Path.GetRelativePath(storeFolder, file));
            if (!File.Exists(counterpart))
            {
                unmapped++;
                continue;
            }
            var length = new FileInfo(file).Length;
            if (new FileInfo(counterpart).Length != length || !sameContent(file, counterpart))
            {
                separate++;
                separateBytes += length;
                continue;
            }
            var temporary = file + "." + Guid.NewGuid().ToString("N") + ".link";
            try
            {
                store.createHardLink(temporary, counterpart);
                File.Move(temporary, file, true);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            linked++;
            linkedBytes += length;
        }
        return new(linked, linkedBytes, separate, separateBytes, unmapped);
    }

    private static bool sameContent(string first, string second)
    {
        using var a = File.OpenRead(first);
        using var b = File.OpenRead(second);
        var left = new byte[1024 * 1024];
        var right = new byte[left.Length];
        int read;
        while ((read = a.ReadAtLeast(left, left.Length, false)) > 0)
            if (b.ReadAtLeast(right, read, false) != read || !left.AsSpan(0, read).SequenceEqual(right.AsSpan(0, read)))
                return false;
        return true;
    }

    /// <summary>
    /// Published name to store INF path for every published INF that resolves; one that does not
    /// is logged and left out.
    /// </summary>
    private Dictionary<string, string> storeInfPaths(CancellationToken token)
    {
        var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var published in store.getPublishedInfs())
        {
            token.ThrowIfCancellationRequested();
            try { paths[published] = store.getStoreInfPath(published); }
            catch (Exception exception) when (exception is IOException or Win32Exception or UnauthorizedAccessException)
            {
                log($"등록 INF 확인 실패 / {published} / {exception.Message}");
            }
        }
        return paths;
    }

    /// <summary>
    /// The published package whose store INF has the unpacked INF's file name and fingerprint.
    /// </summary>
    private static KeyValuePair<string, string>? findInstalled(IReadOnlyDictionary<string, string> installed, string inf)
    {
        var name = Path.GetFileName(inf);
        var candidates = installed.Where(pair => Path.GetFileName(pair.Value).Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (candidates.Length == 0) return null;
        var fingerprint = InstalledInfResolver.fingerprint(inf);
        foreach (var candidate in candidates)
        {
            // A store copy that can't be read is not the same package.
            try { if (InstalledInfResolver.fingerprint(candidate.Value) == fingerprint) return candidate; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        return null;
    }
}
