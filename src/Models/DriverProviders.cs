/*
 * Immutable records for downloadable driver packages and a search result pairing found packages
 * with warnings; size, version and release date stay plain strings.
 */
namespace FendeDor.Models;

public sealed record DriverPackage(
    string ProviderId,
    string Id,
    string Name,
    string Version,
    string ReleaseDate,
    string Kind,
    string Language,
    string PackageFormat,
    bool IsWhql,
    string FileSize,
    Uri DownloadUri,
    Uri DetailsUri,
    string OperatingSystem);

public sealed record DriverSearchResult(
    IReadOnlyList<DriverPackage> Packages,
    IReadOnlyList<string> Warnings);
