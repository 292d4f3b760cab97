using System.Text.Json;
using FendeDor.Models;
using FendeDor.Services;
using FendeDor.Stubs;
using FendeDor.ViewModels;

namespace FendeDor.Tests;

public class DeviceTests
{
    private static readonly Guid display = new("4d36e968-e325-11ce-bfc1-08002be10318");
    private static readonly string[] gpuIds = [@"PCI\VEN_10DE&DEV_2684&SUBSYS_16F110DE&REV_A1", @"PCI\VEN_10DE&DEV_2684&SUBSYS_16F110DE", @"PCI\VEN_10DE&DEV_2684&REV_A1", @"PCI\VEN_10DE&DEV_2684"];
    // DriverVer of nv_test.inf: 05/20/2025, 32.0.15.7652.
    private static readonly long infDate = new DateTime(2025, 5, 20, 0, 0, 0, DateTimeKind.Utc).ToFileTimeUtc();
    /// <summary>
    /// Packs 32.0.15.7652 as four 16-bit fields, major&lt;&lt;48 | minor&lt;&lt;32 |
    /// build&lt;&lt;16 | revision; the minor field is 0, so it has no term here.
    /// </summary>
    private static readonly ulong infVersion = (32UL << 48) | (15UL << 16) | 7652;

    /// <summary>
    /// current may be null for a device with no driver; the null-forgiving operator only silences
    /// the nullable warning.
    /// </summary>
    private static DeviceInformation gpu(string id, DeviceDriverInfo? current, bool present = true)
        => new(id, "NVIDIA GeForce RTX 4090", display, gpuIds, [@"PCI\VEN_10DE&CC_030000"], current!, null, present);

    private static readonly DeviceDriverInfo basicDisplay = new("display.inf", "MSBDD_Fallback", 1UL << 48, 0, 0x00FF0000);

    /// <summary>
    /// nv_test.inf registered through the registrar into the Driver Store stand-in, and a service
    /// over the device stand-in holding the given devices.
    /// </summary>
    private static async Task<(DeviceDriverService Service, string Store)> setupAsync(TestFolder folder, params DeviceInformation[] devices)
    {
        var unpacked = await TestPackage.unpackAsync(folder);
        var store = new FolderDriverStore(folder.sub("windows"));
        // Registers only the first INF, so that oem0.inf is nv_test.inf. The assertion guards that
        // name, because findAsync searches for oem0.inf.
        var registered = await new DriverStoreRegistrar(_ => { }, store).RegisterAsync(unpacked with { InfPaths = [unpacked.InfPaths[0]] }, new Recorder<InfRegistrationProgress>(), CancellationToken.None);
        Assert.Equal("oem0.inf", registered.Items[0].PublishedName);
        File.WriteAllText(folder.sub("devices.json"), JsonSerializer.Serialize(devices));
        // The second value is the store folder of the registered INF, for tests that change its
        // files.
        return (new DeviceDriverService(_ => { }, new JsonDeviceManager(folder.sub("devices.json"), store), new InstalledInfResolver(store)),
            Path.GetDirectoryName(registered.Items[0].StoreInfPath)!);
    }

    private static Task<DeviceSearchResult> findAsync(DeviceDriverService service) => service.FindDevicesAsync(["oem0.inf"], [], CancellationToken.None);

    [Fact]
    public async Task MatchedDeviceIsAvailableAndUpdateInstallsIt()
    {
        using var folder = new TestFolder();
        var (service, _) = await setupAsync(folder, gpu("GPU0", basicDisplay));

        var item = Assert.Single((await findAsync(service)).Devices);
        Assert.Equal(DeviceUpdateAvailability.Available, item.Availability);
        Assert.Equal(("oem0.inf", "Section002", 1u, infVersion, infDate), (item.Target!.PublishedInfName, item.Target.SectionName, item.Target.Rank, item.Target.Version, item.Target.Date));

        var result = await service.UpdateAsync(item.Target, CancellationToken.None);
        Assert.Equal(DeviceUpdateState.Installed, result.State);
        Assert.Equal(("oem0.inf", "Section002"), (result.After!.PublishedInfName, result.After.SectionName));
        // After install, devices.json holds oem0.inf Section002 as the current driver, so the
        // rescan reports it as already current.
        Assert.Equal(DeviceUpdateAvailability.AlreadyCurrent, Assert.Single((await findAsync(service)).Devices).Availability);
    }

    [Fact]
    public async Task PackageChangedAfterTheScanNeedsARescan()
    {
        using var folder = new TestFolder();
        var (service, store) = await setupAsync(folder, gpu("GPU0", basicDisplay));
        var target = Assert.Single((await findAsync(service)).Updates);
        // Deletes before writing so the store copy is replaced rather than written through a link.
        // The changed catalog alters the package fingerprint, which no longer matches the scanned
        // target.
        File.Delete(Path.Combine(store, "nvtest.cat"));
        File.WriteAllText(Path.Combine(store, "nvtest.cat"), "another catalog");

        Assert.Equal(DeviceUpdateState.RescanRequired, (await service.UpdateAsync(target, CancellationToken.None)).State);
    }

    [Fact]
    public async Task AbsentDeviceIsScheduledForItsNextConnection()
    {
        using var folder = new TestFolder();
        var (service, _) = await setupAsync(folder, gpu("GPU1", basicDisplay, present: false));
        var target = Assert.Single((await findAsync(service)).Updates);

        var result = await service.UpdateAsync(target, CancellationToken.None);

        Assert.Equal(DeviceUpdateState.ConnectionPending, result.State);
        Assert.Equal(DeviceUpdateAvailability.ConnectionPending, Assert.Single((await findAsync(service)).Devices).Availability);
    }

    [Fact]
    public async Task DisplayDeviceWithoutRegisteredDriverIsListed()
    {
        using var folder = new TestFolder();
        var other = new DeviceInformation("GPU2", "Other display", Guid.Empty, [@"PCI\VEN_1002&DEV_744C"], [@"PCI\VEN_1002&CC_030000"], basicDisplay);
        var audio = new DeviceInformation("USB0", "Keyboard", Guid.Empty, [@"USB\VID_046D&PID_C31C"], [], basicDisplay);
        // No model line in oem0.inf lists either device's IDs. Only the device with a PCI display
        // class-code compatible ID is listed; the USB one is left out.
        var (service, _) = await setupAsync(folder, other, audio);

        var item = Assert.Single((await findAsync(service)).Devices);
        Assert.Equal(("GPU2", DeviceUpdateAvailability.NoRegisteredDriver), (item.Device.InstanceId, item.Availability));
        Assert.Null(item.Target);
    }

    /// <summary>
    /// The candidate is oem0.inf Section002 with rank 1. Lower rank wins, then the newer date, then
    /// the higher version; an equal driver is not reinstalled.
    /// </summary>
    [Theory]
    [InlineData(0u, 0L, 0L, DeviceUpdateAvailability.BetterDriverExists)]
    [InlineData(1u, 1L, -1L, DeviceUpdateAvailability.BetterDriverExists)]
    [InlineData(1u, 0L, 1L, DeviceUpdateAvailability.BetterDriverExists)]
    [InlineData(1u, 0L, 0L, DeviceUpdateAvailability.BetterDriverExists)]
    [InlineData(1u, -1L, 1L, DeviceUpdateAvailability.Available)]
    [InlineData(2u, 1L, 1L, DeviceUpdateAvailability.Available)]
    public async Task EvaluateOrdersByRankThenDateThenVersion(uint rank, long dateOffset, long versionOffset, DeviceUpdateAvailability expected)
    {
        using var folder = new TestFolder();
        // Worked rows: an equal rank, date and version gives BetterDriverExists, so an equal
        // driver is not reinstalled. With rank 1, an older date (-1) wins for the candidate even
        // though the current version is higher. Rank 2 loses to the candidate even with a newer
        // date and version. The signed cast lets versionOffset be -1.
        var current = new DeviceDriverInfo("oem7.inf", "Other", (ulong)((long)infVersion + versionOffset), infDate + dateOffset, rank);
        var (service, _) = await setupAsync(folder, gpu("GPU0", current));

        Assert.Equal(expected, Assert.Single((await findAsync(service)).Devices).Availability);
    }

    [Fact]
    public async Task RowOffersItsTargetOnlyUntilAResultSettlesIt()
    {
        using var folder = new TestFolder();
        var (service, _) = await setupAsync(folder, gpu("GPU0", basicDisplay));
        var item = Assert.Single((await findAsync(service)).Devices);
        var row = new DeviceUpdateRow(item);
        var target = row.Target!;
        Assert.Equal("적용 가능", row.Status);
        // An absent device already pending reinstall offers no target.
        Assert.Null(new DeviceUpdateRow(item with { Device = item.Device with { IsPresent = false, ReinstallPending = true } }).Target);

        row.finish(new(target.DeviceInstanceId, target.PublishedInfName, DeviceUpdateState.Failed, false, basicDisplay, null, "실패"));
        // A failed result keeps the target, so the row can be retried.
        Assert.Equal(("실패", target), (row.Status, row.Target));

        row.finish(await service.UpdateAsync(target, CancellationToken.None));
        // A successful update clears the target and shows the installed version decoded from
        // infVersion.
        Assert.Equal(("완료", null, "32.0.15.7652"), (row.Status, row.Target, row.CurrentVersion));
    }
}
