/*
 * Checks a driver package archive and unpacks it into a folder under the driver store root,
 * reusing an earlier unpack only when its completion record proves it matches. ExtractAsync runs
 * one call at a time on the thread pool. extractAsync hashes the locked archive and reads its
 * listing, then either checks the existing folder against a receipt or extracts fresh, verifies,
 * and writes a new receipt. verifyFilesAsync serves both paths. The receipt is written last, so
 * its presence marks a finished, verified unpack.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using FendeDor.Interop;
using FendeDor.Models;

namespace FendeDor.Services;

/// <summary>
/// The async lock belongs to the instance, so concurrent calls on one instance run one after
/// another.
/// </summary>
public sealed class PackageExtractor : IPackageExtractor
{
    private readonly string dataDirectory;
    private readonly string storeRoot;
    private readonly Action<string> log;
    private readonly Action<string> directoryCreator;

    public PackageExtractor(string applicationDirectory, Action<string> log)
        : this(applicationDirectory, log, DriverStoreDirectory.getStoreRoot(), DriverStoreDirectory.createNew)
    {
    }

    internal PackageExtractor(string applicationDirectory, Action<string> log,
        string storeRoot, Action<string> directoryCreator)
    {
        dataDirectory = Path.Combine(Path.GetFullPath(applicationDirectory), "Data");
        // A trailing separator is removed, e.g. "D:\Store\" becomes "D:\Store", so target paths
        // built from it and stored in receipts have one spelling.
        this.storeRoot = Path.GetFullPath(storeRoot).TrimEnd(Path.DirectorySeparatorChar);
        this.log = log;
        this.directoryCreator = directoryCreator;
    }

    private readonly SemaphoreSlim operationLock = new(1, 1);
    /// <summary>
    /// 64 MiB (67,108,864 bytes) serves both as the free-space margin above the unpacked size and
    /// as the size limit for a receipt read back.
    /// </summary>
    private const long minimumFreeSpace = 64L * 1024 * 1024;
    /// <summary>
    /// Archives containing this name are rejected, and verification of a reused folder skips it.
    /// </summary>
    private const string receiptFileName = ".syravan-extraction.json";

    public async Task<PackageExtractionResult> ExtractAsync(
        DriverPackage package, string archivePath,
        IProgress<PackageExtractionProgress> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(progress);
        // If waiting is cancelled it throws before the try, so Release is never called for a lock
        // not taken.
        await operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The lock stays held until the whole extraction finishes or fails.
            return await Task.Run(
                () => extractAsync(package, archivePath, progress, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            operationLock.Release();
        }
    }

    private async Task<PackageExtractionResult> extractAsync(
        DriverPackage package, string archivePath,
        IProgress<PackageExtractionProgress> progress, CancellationToken cancellationToken)
    {
        // Only one provider id is accepted, compared case-insensitively, before any file is
        // touched.
        if (!package.ProviderId.Equals("nvidia", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("현재 압축 해제는 NVIDIA 패키지만 지원합니다.");

        string sourcePath = Path.GetFullPath(archivePath);
        if (!Path.GetExtension(sourcePath).Equals(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("NVIDIA EXE 패키지만 압축 해제할 수 있습니다.");

        // The folder name is the archive file name without extension, e.g. "pkg-1.2.exe" gives
        // "pkg-1.2"; it must stay a single segment so the target sits directly under the store
        // root.
        string directoryName = SevenZipArchive.validateRelativePath(
            Path.GetFileNameWithoutExtension(sourcePath), storeRoot);
        if (directoryName.Contains(Path.DirectorySeparatorChar))
            throw new InvalidDataException("압축 해제 폴더 이름이 올바르지 않습니다.");
        string target = Path.Combine(storeRoot, directoryName);
        string receiptPath = Path.Combine(target, receiptFileName);
        // 이전 버전의 완료 기록은 검증 후 한 번만 압축 해제 폴더로 이전한다.
        string legacyReceiptPath = Path.Combine(dataDirectory, directoryName + ".extraction.json");
        // A folder or link at the archive path is rejected; a missing file throws from the
        // attribute read.
        ensureRegularFile(sourcePath);

        // 검증 중 파일 대체 또는 디렉터리 교체를 막는다. 실제 압축 해제는 이 잠금 경로로 수행한다.
        await using var archiveLock = new FileStream(
            sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        cancellationToken.ThrowIfCancellationRequested();

        // The same open stream is later handed to the archive reader, and its sharing mode keeps
        // writers out between hashing and extraction.
        string archiveSha256 = await hashArchiveAsync(archiveLock, progress, cancellationToken)
            .ConfigureAwait(false);
        log($"패키지 SHA-256 / {archiveSha256}");

        using var archive = new SevenZipArchive(archiveLock, log, cancellationToken);
        progress.Report(new PackageExtractionProgress("압축 파일 목록 확인 중"));
        var entries = await archive.listAsync(target, cancellationToken).ConfigureAwait(false);
        long totalBytes = 0;
        int fileCount = 0;
        foreach (var entry in entries)
        {
            // An entry with the receipt name, or under a folder of that name, could create or
            // shadow the completion record.
            if (entry.Path.Equals(receiptFileName, StringComparison.OrdinalIgnoreCase)
                || entry.Path.StartsWith(receiptFileName + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("완료 기록용 예약 경로가 압축 파일에 포함되어 있습니다: " + entry.Path);
            }
            if (!entry.IsDirectory)
            {
                // checked turns an overflowing size total into an OverflowException; folders add
                // nothing.
                totalBytes = checked(totalBytes + entry.Size);
                fileCount++;
            }
        }
        if (fileCount == 0) throw new InvalidDataException("패키지에 압축 해제할 파일이 없습니다.");

        // Sorting case-insensitively gives callers a stable INF order whatever the listing order.
        var infPaths = entries
            .Where(entry => !entry.IsDirectory
                && entry.Path.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
            .Select(entry => entry.Path)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (infPaths.Length == 0) throw new InvalidDataException("패키지에 INF 파일이 없습니다.");
        log($"압축 파일 목록 / 파일 {fileCount:N0}개 / {totalBytes / 1_000_000.0:N1} MB / INF {infPaths.Length}개");

        // Any existing target, even a plain file, takes the reuse path; ensureRegularDirectory
        // throws for a file or link, so it is never overwritten.
        if (Directory.Exists(target) || File.Exists(target))
        {
            ensureRegularDirectory(target);
            // Migration applies only when no file or folder with the receipt name is in the
            // target; the legacy record in Data is read instead.
            bool migrateReceipt = !File.Exists(receiptPath) && !Directory.Exists(receiptPath);
            // If Data is missing, reading the legacy record fails and is reported as a mismatch.
            if (migrateReceipt && Directory.Exists(dataDirectory))
                ensureRegularDirectory(dataDirectory);
            var receipt = await readReceiptAsync(
                migrateReceipt ? legacyReceiptPath : receiptPath,
                archiveSha256, target, entries, cancellationToken).ConfigureAwait(false);
            log($"기존 압축 해제 파일 전체 검증 / {target}");
            // Passing the receipt entries makes each file hash compare with its recorded hash.
            await verifyFilesAsync(target, entries, receipt.Entries, progress, cancellationToken)
                .ConfigureAwait(false);
            // The record is copied into the target only after full verification; the legacy file
            // stays in place.
            if (migrateReceipt)
            {
                await saveReceiptAsync(receiptPath, receipt, cancellationToken).ConfigureAwait(false);
                log($"기존 압축 해제 완료 기록 이전 / {receiptPath}");
            }
            log($"기존 압축 해제 파일 재사용 / {target}");
            progress.Report(new PackageExtractionProgress(
                "기존 압축 해제 파일 검증 완료", 100));
            return new PackageExtractionResult(target, true, infPaths);
        }

        cancellationToken.ThrowIfCancellationRequested();
        var drive = new DriveInfo(Path.GetPathRoot(storeRoot)!);
        // E.g. 900,000,000 bytes of files needs 967,108,864 bytes free on the store root's drive.
        long requiredBytes = checked(totalBytes + minimumFreeSpace);
        if (drive.AvailableFreeSpace < requiredBytes)
            throw new IOException(
                $"압축 해제 공간이 부족합니다. 필요: "
                + $"{requiredBytes / 1_000_000.0:N1} MB / "
                + $"사용 가능: {drive.AvailableFreeSpace / 1_000_000.0:N1} MB");

        directoryCreator(target);
        // The new folder must be a regular directory before anything is written into it.
        ensureRegularDirectory(target);
        log($"DriverStore 직접 압축 해제 시작 / {target}");

        // completed is set only after the receipt is saved, so any failure or cancellation before
        // that leaves the folder without a receipt.
        bool completed = false;
        try
        {
            progress.Report(new PackageExtractionProgress("압축 해제 중", 0, totalBytes));
            await archive.extractAsync(target, progress, cancellationToken).ConfigureAwait(false);
            var completedFiles = await verifyFilesAsync(
                target, entries, null, progress, cancellationToken).ConfigureAwait(false);
            var receipt = new CompletionReceipt(1, archiveSha256, target, completedFiles);
            await saveReceiptAsync(receiptPath, receipt, cancellationToken).ConfigureAwait(false);
            completed = true;
            log($"압축 해제 완료 / 파일 {fileCount:N0}개 / INF {infPaths.Length}개 / {target}");
            progress.Report(new PackageExtractionProgress("압축 해제 및 파일 검증 완료", 100));
            return new PackageExtractionResult(target, false, infPaths);
        }
        finally
        {
            // The partial folder is kept; a later run finds it without a valid receipt,
            // readReceiptAsync reports a mismatch, and nothing is overwritten until the folder is
            // removed.
            if (!completed)
                log("압축 해제가 완료되지 않아 폴더를 유지합니다. "
                    + "내용 확인 후 해당 폴더를 정리해야 다시 시도할 수 있습니다: " + target);
        }
    }

    /// <summary>
    /// Reads from the current position to the end in 1 MiB chunks and returns the SHA-256 digest as
    /// 64 uppercase hex characters.
    /// </summary>
    private static async Task<string> hashArchiveAsync(
        FileStream source, IProgress<PackageExtractionProgress> progress,
        CancellationToken cancellationToken)
    {
        long totalBytes = source.Length;
        progress.Report(new PackageExtractionProgress("패키지 SHA-256 확인 중", 0, totalBytes));
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        long processedBytes = 0;
        var reportTimer = System.Diagnostics.Stopwatch.StartNew();
        bool reported = false;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)
            .ConfigureAwait(false)) != 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            hash.AppendData(buffer, 0, read);
            processedBytes += read;
            // The first chunk reports at once, later ones at most every 100 ms; the last chunk is
            // skipped so 100 percent is reported once, after the loop. E.g. 50 MiB of 200 MiB
            // reports 25.
            if (processedBytes < totalBytes && (!reported || reportTimer.ElapsedMilliseconds >= 100))
            {
                progress.Report(new PackageExtractionProgress(
                    "패키지 SHA-256 확인 중", processedBytes * 100.0 / totalBytes, totalBytes));
                reportTimer.Restart();
                reported = true;
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        string sha256 = Convert.ToHexString(hash.GetHashAndReset());
        progress.Report(new PackageExtractionProgress("패키지 SHA-256 확인 중", 100, totalBytes));
        return sha256;
    }

    /// <summary>
    /// Accepts a receipt only with version 1, this archive's hash, this target path, and one record
    /// per listing entry with matching size, kind and, for files, a 64-character hash; every
    /// failure gives the same InvalidDataException.
    /// </summary>
    private static async Task<CompletionReceipt> readReceiptAsync(
        string path, string archiveSha256, string target,
        IReadOnlyList<ArchiveEntry> entries, CancellationToken cancellationToken)
    {
        const string mismatch = "동일한 DriverStore 폴더가 있지만 이 패키지의 완료 기록과 일치하지 않습니다. "
            + "기존 폴더를 덮어쓰지 않습니다. 확인할 폴더: ";
        try
        {
            ensureRegularFile(path);
            await using var input = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read,
                64 * 1024, FileOptions.Asynchronous);
            // A receipt over 64 MiB is refused before parsing.
            if (input.Length > minimumFreeSpace)
                throw new InvalidDataException(mismatch + target);
            var receipt = await JsonSerializer.DeserializeAsync<CompletionReceipt>(
                input, cancellationToken: cancellationToken).ConfigureAwait(false);
            // The hash comparison is ordinal and case-sensitive, matching the uppercase hex this
            // code writes.
            if (receipt == null
                || receipt.Version != 1
                || receipt.ArchiveSha256 != archiveSha256
                || !target.Equals(receipt.DirectoryPath, StringComparison.OrdinalIgnoreCase)
                || receipt.Entries == null
                || receipt.Entries.Count != entries.Count)
                throw new InvalidDataException(mismatch + target);
            var files = new Dictionary<string, CompletedFile>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in receipt.Entries)
            {
                // Null records, empty paths and paths duplicated ignoring case are rejected, so
                // each listing path maps to one record below.
                if (file == null || string.IsNullOrEmpty(file.Path) || !files.TryAdd(file.Path, file))
                    throw new InvalidDataException(mismatch + target);
            }
            foreach (var entry in entries)
            {
                if (!files.TryGetValue(entry.Path, out var file)
                    || file.Size != entry.Size
                    || file.IsDirectory != entry.IsDirectory
                    || (!entry.IsDirectory && (file.Sha256 == null || file.Sha256.Length != 64)))
                    throw new InvalidDataException(mismatch + target);
            }
            return receipt;
        }
        catch (Exception exception) when (
            exception is IOException
            || exception is UnauthorizedAccessException
            || exception is JsonException
            || exception is ArgumentException)
        {
            throw new InvalidDataException(mismatch + target, exception);
        }
    }

    /// <summary>
    /// Checks that target holds exactly the listed items, then hashes every listed file; with
    /// previousFiles each hash must equal the recorded one. Returns one record per listing entry,
    /// in listing order, as the new receipt content.
    /// </summary>
    private async Task<IReadOnlyList<CompletedFile>> verifyFilesAsync(
        string target, IReadOnlyList<ArchiveEntry> entries,
        IReadOnlyList<CompletedFile>? previousFiles,
        IProgress<PackageExtractionProgress> progress,
        CancellationToken cancellationToken)
    {
        ensureRegularDirectory(target);
        var expected = new Dictionary<string, ArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            expected[entry.Path] = entry;
            // Adds every ancestor folder as an implied directory, e.g. "Display\x64\a.inf" adds
            // "Display\x64" and "Display"; TryAdd keeps explicit entries.
            for (string? parent = Path.GetDirectoryName(entry.Path);
                !string.IsNullOrEmpty(parent);
                parent = Path.GetDirectoryName(parent))
            {
                expected.TryAdd(parent, new ArchiveEntry(parent, 0, true));
            }
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Breadth-first walk; only folders that passed the checks are queued, so links are never
        // followed.
        var folders = new Queue<string>();
        folders.Enqueue(target);
        while (folders.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (string path in Directory.EnumerateFileSystemEntries(folders.Dequeue()))
            {
                var attributes = File.GetAttributes(path);
                if (attributes.HasFlag(FileAttributes.ReparsePoint))
                    throw new InvalidDataException("압축 해제 폴더에서 링크를 발견했습니다: " + path);
                string relative = Path.GetRelativePath(target, path);
                // The receipt is tolerated only for a reused folder; on fresh extraction it does
                // not exist yet, and any item with that name counts as unlisted.
                if (previousFiles != null
                    && relative.Equals(receiptFileName, StringComparison.OrdinalIgnoreCase))
                {
                    ensureRegularFile(path);
                    continue;
                }
                bool directory = attributes.HasFlag(FileAttributes.Directory);
                // Each item must be listed, be the same kind, and appear once, even among names
                // differing only in case.
                if (!expected.TryGetValue(relative, out var entry)
                    || entry.IsDirectory != directory
                    || !seen.Add(relative))
                    throw new InvalidDataException("압축 파일 목록과 일치하지 않는 항목이 있습니다: " + path);
                if (directory) folders.Enqueue(path);
            }
        }
        // Since every item found was matched, a lower count means something listed or implied is
        // missing.
        if (seen.Count != expected.Count)
            throw new InvalidDataException("압축 해제 파일 또는 폴더가 누락되어 있습니다: " + target);

        var previous = previousFiles?.ToDictionary(
            file => file.Path, StringComparer.OrdinalIgnoreCase);
        var verified = new List<CompletedFile>();
        int fileCount = entries.Count(entry => !entry.IsDirectory);
        int completedCount = 0;
        long totalBytes = entries.Where(entry => !entry.IsDirectory).Sum(entry => entry.Size);
        long processedBytes = 0;
        var buffer = new byte[1024 * 1024];
        var timer = System.Diagnostics.Stopwatch.StartNew();
        // Starting the markers in the past makes the first progress report and the first log line
        // fire at once.
        var lastReport = TimeSpan.FromSeconds(-1);
        var lastLog = TimeSpan.FromSeconds(-5);
        progress.Report(new PackageExtractionProgress("압축 해제 파일 검증 중", 0, totalBytes));
        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string path = Path.Combine(target, entry.Path);
            if (entry.IsDirectory)
            {
                verified.Add(new CompletedFile(entry.Path, 0, true, null));
                continue;
            }
            ensureRegularFile(path);
            await using var input = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read,
                128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            // Size is compared before hashing, so a wrong-length file fails without being read.
            if (input.Length != entry.Size)
                throw new InvalidDataException("압축 해제 파일의 크기가 일치하지 않습니다: " + path);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken)
                .ConfigureAwait(false)) != 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                hash.AppendData(buffer, 0, read);
                processedBytes += read;
                if (processedBytes < totalBytes && timer.Elapsed - lastReport >= TimeSpan.FromMilliseconds(100))
                {
                    progress.Report(new PackageExtractionProgress(
                        "압축 해제 파일 검증 중", processedBytes * 100.0 / totalBytes, totalBytes));
                    lastReport = timer.Elapsed;
                }
            }
            cancellationToken.ThrowIfCancellationRequested();
            string sha256 = Convert.ToHexString(hash.GetHashAndReset());
            // The lookup cannot miss: readReceiptAsync required a record for every listing path. A
            // changed hash stops without touching the file.
            if (previous != null && !sha256.Equals(
                previous[entry.Path].Sha256, StringComparison.Ordinal))
                throw new InvalidDataException("기존 압축 해제 파일의 내용이 변경되었습니다. 덮어쓰지 않습니다: " + path);
            verified.Add(new CompletedFile(entry.Path, entry.Size, false, sha256));
            completedCount++;
            // Progress is logged at most every 5 seconds.
            if (timer.Elapsed - lastLog >= TimeSpan.FromSeconds(5))
            {
                log($"압축 해제 파일 검증 / {completedCount:N0}/{fileCount:N0}");
                lastLog = timer.Elapsed;
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        progress.Report(new PackageExtractionProgress("압축 해제 파일 검증 중", 100, totalBytes));
        return verified;
    }

    /// <summary>
    /// Writes JSON to a uniquely named .part file beside the receipt path, flushes it, then moves
    /// it into place; the move throws if a receipt already exists. The finally removes the .part
    /// file when the move did not happen.
    /// </summary>
    private static async Task saveReceiptAsync(
        string path, CompletionReceipt receipt, CancellationToken cancellationToken)
    {
        string pending = path + "." + Guid.NewGuid().ToString("N") + ".part";
        try
        {
            await using (var output = new FileStream(
                pending, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                64 * 1024, FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(output, receipt,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            // Cancellation after writing still keeps the receipt from appearing.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(pending, path);
        }
        finally
        {
            try { File.Delete(pending); }
            catch (Exception exception) when (
                exception is IOException || exception is UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Requires a directory that is not a reparse point; a missing path throws from GetAttributes.
    /// </summary>
    private static void ensureRegularDirectory(string path)
    {
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.Directory) == 0
            || (attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("일반 폴더가 아닌 경로입니다: " + path);
    }

    /// <summary>
    /// Accepts anything that is neither a directory nor a reparse point.
    /// </summary>
    private static void ensureRegularFile(string path)
    {
        var attributes = File.GetAttributes(path);
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new InvalidDataException("일반 파일이 아닌 경로입니다: " + path);
    }

    /// <summary>
    /// Folder records have size 0 and no hash.
    /// </summary>
    private sealed record CompletedFile(
        string Path, long Size, bool IsDirectory, string? Sha256);

    private sealed record CompletionReceipt(
        int Version, string ArchiveSha256, string DirectoryPath,
        IReadOnlyList<CompletedFile> Entries);
}
