namespace FendeDor.Models;

/// <summary>
/// A device's current driver as its driver key records it. Windows does not store the rank there,
/// so Rank is usually null and DeviceDriverService fills it from the installed candidate.
/// </summary>
public sealed record DeviceDriverInfo(
    string PublishedInfName,
    string SectionName,
    ulong? Version,
    long? Date,
    uint? Rank = null);
