using System.IO;
using System.Security.Cryptography;
using FendeDor.Interop;

namespace FendeDor.Services;

internal interface IInstalledInfResolver
{
    InstalledInfPackage resolve(string publishedInfName, CancellationToken token);
}

/// <summary>
/// Reads a published INF back from the Driver Store: its store path, its hardware IDs and the
/// fingerprint that ties it to the unpacked package it came from.
/// </summary>
internal sealed class InstalledInfResolver : IInstalledInfResolver
{
    private readonly IDriverStore store;

    public InstalledInfResolver() : this(new WindowsDriverStore()) { }

    internal InstalledInfResolver(IDriverStore store) => this.store = store;

    public InstalledInfPackage resolve(string publishedInfName, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var storeInfPath = store.getStoreInfPath(publishedInfName);
        // Parsed once for both the catalog name and the IDs.
        var inf = new InfFile(storeInfPath);
        return new(publishedInfName, storeInfPath, fingerprint(storeInfPath, inf), InfHardwareMatcher.readHardwareIds(inf));
    }

    /// <summary>
    /// SHA-256, uppercase hex, of the INF's bytes followed by those of the catalog file that its
    /// [Version] section names (CatalogFile or a decorated CatalogFile.NTamd64). The store copy
    /// and the unpacked INF hold the same two files, so both give the same fingerprint.
    /// </summary>
    internal static string fingerprint(string infPath) => fingerprint(infPath, new InfFile(infPath));

    private static string fingerprint(string infPath, InfFile inf)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(File.ReadAllBytes(infPath));
        var catalog = inf.lines("Version")
            .Where(line => line.Key.Equals("CatalogFile", StringComparison.OrdinalIgnoreCase) || line.Key.StartsWith("CatalogFile.", StringComparison.OrdinalIgnoreCase))
            .Select(line => line.Values.FirstOrDefault()).FirstOrDefault(name => !string.IsNullOrEmpty(name));
        if (catalog is not null)
            hash.AppendData(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(infPath)!, Path.GetFileName(catalog))));
        return Convert.ToHexString(hash.GetHashAndReset());
    }
}
