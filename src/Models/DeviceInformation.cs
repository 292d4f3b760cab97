namespace FendeDor.Models;

/// <summary>
/// Describes a present PnP device and its currently installed driver.
/// </summary>
/// <param name="InstanceId">Stable PnP instance identifier.</param>
/// <param name="Name">Device display name.</param>
/// <param name="ClassGuid">Current setup class GUID.</param>
/// <param name="HardwareIds">Ordered device hardware identifiers.</param>
/// <param name="CompatibleIds">Ordered device compatible identifiers.</param>
/// <param name="CurrentDriver">Currently installed driver information.</param>
/// <param name="ProblemCode">Current device problem code when available.</param>
/// <param name="IsPresent">Whether the device is present.</param>
/// <param name="ReinstallPending">Whether a driver reinstall is pending.</param>
public sealed record DeviceInformation(
    string InstanceId,
    string Name,
    Guid ClassGuid,
    IReadOnlyList<string> HardwareIds,
    IReadOnlyList<string> CompatibleIds,
    DeviceDriverInfo CurrentDriver,
    uint? ProblemCode = null,
    bool IsPresent = true,
    bool ReinstallPending = false);
