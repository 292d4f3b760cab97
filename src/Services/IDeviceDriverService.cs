/*
 * Contract for finding devices from published INF names and prepared hardware IDs, and for
 * updating one chosen target.
 */
using FendeDor.Models;

namespace FendeDor.Services;

public interface IDeviceDriverService
{
    Task<DeviceSearchResult> FindDevicesAsync(IEnumerable<string> publishedInfNames, IEnumerable<string> preparedHardwareIds, CancellationToken token);

    Task<DeviceUpdateResult> UpdateAsync(DeviceUpdateTarget target, CancellationToken token);
}
