namespace FendeDor.Models;

/// <summary>
/// InfPaths are relative to DirectoryPath.
/// </summary>
public sealed record PackageExtractionResult(string DirectoryPath, bool Reused, IReadOnlyList<string> InfPaths);

/// <summary>
/// A null percentage means the phase has no measurable progress yet.
/// </summary>
public sealed record PackageExtractionProgress(string Status, double? Percentage = null, long? TotalBytes = null);

/// <summary>
/// Path is relative to the extraction folder, with the platform's separator.
/// </summary>
public sealed record ArchiveEntry(string Path, long Size, bool IsDirectory);
