// Stand-in for Windows' device manager (SetupAPI, newdev, cfgmgr32) behind IDeviceDriverBackend.
// Devices are read from a JSON file (a list of DeviceInformation) that a test or a try writes.
// Each device's compatible drivers are computed from the INFs published in the Driver Store
// stand-in whose model lines list one of its IDs: the rank is the matching ID's position, hardware
// IDs before compatible IDs; version and date come from DriverVer. Installing makes the driver
// current for a present device, or marks an absent one reinstall-pending (ConnectionPending).
using System.Globalization;
using System.Text.Json;
using FendeDor.Interop;
using FendeDor.Models;
using FendeDor.Services;

namespace FendeDor.Stubs;

internal sealed class JsonDeviceManager : IDeviceDriverBackend
{
    private readonly string devicesFile;
    private readonly IDriverStore store;

    public JsonDeviceManager(string devicesFile, IDriverStore store)
    {
        this.devicesFile = devicesFile;
        this.store = store;
    }

    public DeviceEnumerationResult getDevices(CancellationToken token) => new(load(), []);

    public IDeviceDriverProbe openDevice(string instanceId, CancellationToken token)
    {
        var device = find(instanceId);
        return new Probe(this, device, drivers(device));
    }

    /// <summary>
    /// Demands nothing here; on Windows, installing a device driver through SetupAPI requires
    /// administrator rights, so this stub lets an unelevated test reach install.
    /// </summary>
    public void demandAdministrator() { }

    private List<DeviceInformation> load() => JsonSerializer.Deserialize<List<DeviceInformation>>(File.ReadAllText(devicesFile))!;

    private DeviceInformation find(string instanceId)
        => load().FirstOrDefault(device => device.InstanceId.Equals(instanceId, StringComparison.OrdinalIgnoreCase))
           ?? throw new ArgumentException("장치를 찾지 못했습니다: " + instanceId);

    private void change(string instanceId, Func<DeviceInformation, DeviceInformation> update)
    {
        var devices = load();
        var index = devices.FindIndex(device => device.InstanceId.Equals(instanceId, StringComparison.OrdinalIgnoreCase));
        devices[index] = update(devices[index]);
        File.WriteAllText(devicesFile, JsonSerializer.Serialize(devices));
    }

    private List<DeviceDriverCandidate> drivers(DeviceInformation device)
    {
        var ids = device.HardwareIds.Concat(device.CompatibleIds).ToList();
        var found = new Dictionary<(string, string), DeviceDriverCandidate>();
        foreach (var published in store.getPublishedInfs())
        {
            var path = store.getStoreInfPath(published);
            var inf = new InfFile(path);
            var version = inf.lines("Version").ToArray();
            var provider = version.FirstOrDefault(line => line.Key.Equals("Provider", StringComparison.OrdinalIgnoreCase)).Values?.FirstOrDefault() ?? "";
            var driverVer = version.First(line => line.Key.Equals("DriverVer", StringComparison.OrdinalIgnoreCase)).Values;
            var date = DateTime.ParseExact(driverVer[0], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).ToFileTimeUtc();
            var encoded = DeviceDriverNative.encodeVersion(Version.Parse(driverVer[1]));
            foreach (var (manufacturer, section, modelIds) in inf.models())
            {
                var rank = modelIds.Select(id => ids.FindIndex(own => own.Equals(id, StringComparison.OrdinalIgnoreCase))).Where(index => index >= 0).DefaultIfEmpty(-1).Min();
                if (rank < 0 || found.TryGetValue((published, section), out var known) && known.Rank <= rank) continue;
                var installed = device.CurrentDriver is { } current && current.PublishedInfName.Equals(published, StringComparison.OrdinalIgnoreCase)
                    && current.SectionName.Equals(section, StringComparison.OrdinalIgnoreCase);
                found[(published, section)] = new(published, path, section, ids[rank], manufacturer, provider, (uint)rank, encoded, date, installed ? 0x40000u : 0);
            }
        }
        return found.Values.ToList();
    }

    private sealed class Probe(JsonDeviceManager manager, DeviceInformation device, IReadOnlyList<DeviceDriverCandidate> drivers) : IDeviceDriverProbe
    {
        public DeviceInformation Device => device;

        public IReadOnlyList<DeviceDriverCandidate> Drivers => drivers;

        public NativeDeviceInstallResult install(DeviceDriverCandidate driver)
        {
            if (!device.IsPresent)
            {
                manager.change(device.InstanceId, current => current with { ReinstallPending = true });
                return new(true, false, 0, true);
            }
            manager.change(device.InstanceId, current => current with { CurrentDriver = new(driver.PublishedInfName, driver.SectionName, driver.Version, driver.Date) });
            return new(true, false, 0);
        }

        public DeviceInformation readDevice() => manager.find(device.InstanceId);

        public void Dispose() { }
    }
}
