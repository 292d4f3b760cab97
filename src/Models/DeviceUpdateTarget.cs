namespace FendeDor.Models;

/// <summary>
/// Immutable target captured from the device and packages at scan time.
/// </summary>
/// <param name="DeviceInstanceId">Target PnP instance identifier.</param>
/// <param name="PublishedInfName">Target staged INF name.</param>
/// <param name="PackageFingerprint">Validation fingerprint of package content.</param>
/// <param name="SectionName">Installer-owned INF model section.</param>
/// <param name="Version">Encoded driver version.</param>
/// <param name="Date">INF driver date as an encoded filetime.</param>
/// <param name="Rank">SetupAPI driver rank.</param>
public sealed record DeviceUpdateTarget(
    string DeviceInstanceId,
    string PublishedInfName,
    string PackageFingerprint,
    string SectionName,
    ulong Version,
    long Date,
    uint Rank);
