namespace FendeDor.Models;

/// <summary>
/// Represents an editable device update candidate with an explicit target.
/// </summary>
/// <param name="Device">Present device information.</param>
/// <param name="CompatibleDrivers">Staged drivers compatible with the device.</param>
/// <param name="Target">Resolved driver target.</param>
/// <param name="Availability">Update availability classification.</param>
/// <param name="Message">Readable availability message.</param>
public sealed record DeviceUpdateItem(
    DeviceInformation Device,
    IReadOnlyList<DeviceDriverCandidate> CompatibleDrivers,
    DeviceUpdateTarget? Target,
    DeviceUpdateAvailability Availability,
    string Message);
