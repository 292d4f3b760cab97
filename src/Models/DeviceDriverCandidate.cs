namespace FendeDor.Models;

/// <summary>
/// Describes an available driver package from a variant INF file.
/// </summary>
/// <param name="PublishedInfName">Original INF file name.</param>
/// <param name="InfPath">Absolute path to the original INF file.</param>
/// <param name="SectionName">INF section name used by SetupAPI.</param>
/// <param name="Description">Matching hardware or compatible identifier.</param>
/// <param name="Manufacturer">Resolved manufacturer display text.</param>
/// <param name="Provider">Resolved provider display text.</param>
/// <param name="Rank">SetupAPI driver rank.</param>
/// <param name="Version">Encoded driver version.</param>
/// <param name="Date">Driver date encoded in filetime format.</param>
/// <param name="Flags">SetupAPI enumeration flags.</param>
public sealed record DeviceDriverCandidate(
    string PublishedInfName,
    string InfPath,
    string SectionName,
    string Description,
    string Manufacturer,
    string Provider,
    uint Rank,
    ulong Version,
    long Date,
    uint Flags)
{
    /// <summary>
    /// Gets a value indicating whether Windows reports the driver as installed.
    /// </summary>
    public bool IsInstalled => (Flags & 0x40000u) != 0;

    /// <summary>
    /// Gets a value indicating whether Windows excluded the driver.
    /// </summary>
    public bool IsExcluded => (Flags & 0x80800u) != 0;
}
