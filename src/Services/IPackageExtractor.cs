/*
 * Contract for extracting a driver package from its archive path, with progress reports and
 * cancellation.
 */
using FendeDor.Models;

namespace FendeDor.Services;

public interface IPackageExtractor
{
    Task<PackageExtractionResult> ExtractAsync(DriverPackage package, string archivePath,
        IProgress<PackageExtractionProgress> progress, CancellationToken cancellationToken);
}
