/*
 * Immutable records for device search results and driver update outcomes, for single devices and
 * for batches. Their derived properties filter or aggregate the item lists.
 */
namespace FendeDor.Models;

public sealed record DeviceSearchResult(
    IReadOnlyList<DeviceUpdateItem> Devices,
    IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Recomputed on every access: keeps only items with a non-null Target and copies them into a
    /// new array, so an empty Devices list gives an empty array.
    /// </summary>
    public IReadOnlyList<DeviceUpdateTarget> Updates =>
        Devices
            .Where(static item => item.Target is not null)
            .Select(static item => item.Target!)
            .ToArray();
}

public sealed record DeviceUpdateResult(
    string DeviceInstanceId,
    string PublishedInfName,
    DeviceUpdateState State,
    bool RebootRequired,
    DeviceDriverInfo? Before,
    DeviceDriverInfo? After,
    string Message,
    int? NativeError = null,
    uint? ProblemCode = null,
    string? DeviceName = null);

public sealed record DeviceUpdateBatchResult(
    IReadOnlyList<DeviceUpdateResult> Items,
    bool Cancelled)
{
    /// <summary>
    /// An empty batch yields false.
    /// </summary>
    public bool RebootRequired => Items.Any(static item => item.RebootRequired);
}
