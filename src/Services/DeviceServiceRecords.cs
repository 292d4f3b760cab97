using FendeDor.Models;

namespace FendeDor.Services;

/// <summary>
/// Carries found devices and errors together, so a result can report both at once.
/// </summary>
internal sealed record DeviceEnumerationResult(IReadOnlyList<DeviceInformation> Devices, IReadOnlyList<string> Errors);

/// <summary>
/// ConnectionPending defaults to false, so callers may omit it.
/// </summary>
internal sealed record NativeDeviceInstallResult(
    bool Success,
    bool RebootRequired,
    int ErrorCode,
    bool ConnectionPending = false);

/// <summary>
/// Fingerprint identity of a package staged in the Driver Store, together with
/// every hardware ID its INF advertises.
/// </summary>
internal sealed record InstalledInfPackage(
    string PublishedInfName,
    string StoreInfPath,
    string Fingerprint,
    IReadOnlySet<string> HardwareIds);
