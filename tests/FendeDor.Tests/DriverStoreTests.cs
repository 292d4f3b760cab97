/*
 * Tests DriverStoreRegistrar and InstalledInfResolver against the folder-backed Driver Store. The
 * tests register the two unpacked INFs and check progress, published names and payload sharing.
 * They then inspect again to see reuse, cancel midway, and make a store file diverge. A final test
 * resolves a staged INF and checks that its fingerprint follows file content rather than path.
 */
using FendeDor.Models;
using FendeDor.Services;
using FendeDor.Stubs;

namespace FendeDor.Tests;

public class DriverStoreTests
{
    /// <summary>
    /// Path of nvtest.dll next to the store copy of the INF at the given index.
    /// </summary>
    private static string payload(DriverRegistrationResult result, int index)
        => Path.Combine(Path.GetDirectoryName(result.Items[index].StoreInfPath)!, "nvtest.dll");

    [Fact]
    public async Task RegisterStagesEachInfInOrderAndLinksItsPayload()
    {
        using var folder = new TestFolder();
        var unpacked = await TestPackage.unpackAsync(folder);
        var registrar = new DriverStoreRegistrar(_ => { }, new FolderDriverStore(folder.sub("windows")));

        Assert.All(await registrar.InspectAsync(unpacked, CancellationToken.None), item => Assert.Equal(InfRegistrationState.Pending, item.State));

        var progress = new Recorder<InfRegistrationProgress>();
        var result = await registrar.RegisterAsync(unpacked, progress, CancellationToken.None);

        Assert.True(result.Completed);
        // Each of the two INFs reports Registering then Registered, one INF after the other.
        Assert.Equal([InfRegistrationState.Registering, InfRegistrationState.Registered, InfRegistrationState.Registering, InfRegistrationState.Registered],
            progress.Reports.Select(item => item.State));
        Assert.Equal(unpacked.InfPaths, result.Items.Select(item => item.RelativePath));
        // Published names are numbered from oem0 in registration order.
        Assert.Equal(["oem0.inf", "oem1.inf"], result.Items.Select(item => item.PublishedName));
        Assert.Equal(3, result.Items[0].Sharing!.LinkedFiles);
        // The store payload is the unpacked file itself: a change to one shows in the other.
        File.AppendAllText(Path.Combine(unpacked.DirectoryPath, "Display.Driver", "nvtest.dll"), "linked");
        Assert.EndsWith("linked", File.ReadAllText(payload(result, 0)));

        var again = await registrar.InspectAsync(unpacked, CancellationToken.None);
        // A second inspection finds both INFs already in the store and keeps their earlier
        // published names.
        Assert.All(again, item => Assert.Equal((InfRegistrationState.Reused, true), (item.State, item.ExistedBeforeRun)));
        Assert.Equal("oem0.inf", again[0].PublishedName);
    }

    [Fact]
    public async Task CancelTakesEffectAfterTheCurrentInf()
    {
        using var folder = new TestFolder();
        var unpacked = await TestPackage.unpackAsync(folder);
        var registrar = new DriverStoreRegistrar(_ => { }, new FolderDriverStore(folder.sub("windows")));
        using var cancel = new CancellationTokenSource();

        // Cancels on the first progress report, the Registering of the first INF. That INF still
        // finishes, and the second is never started.
        var result = await registrar.RegisterAsync(unpacked, new Recorder<InfRegistrationProgress>(_ => cancel.Cancel()), cancel.Token);

        Assert.True(result.Cancelled);
        Assert.Equal([InfRegistrationState.Registered, InfRegistrationState.Pending], result.Items.Select(item => item.State));
    }

    [Fact]
    public async Task StoreFileThatDiffersStaysSeparate()
    {
        using var folder = new TestFolder();
        var unpacked = await TestPackage.unpackAsync(folder);
        var registrar = new DriverStoreRegistrar(_ => { }, new FolderDriverStore(folder.sub("windows")));
        var first = await registrar.RegisterAsync(unpacked, new Recorder<InfRegistrationProgress>(), CancellationToken.None);
        File.Delete(payload(first, 0));
        // Deleting first breaks the link, so only the store copy changes. Reuse then counts this
        // one file as separate and the other two as still linked.
        File.WriteAllText(payload(first, 0), "a different payload");

        var second = await registrar.RegisterAsync(unpacked, new Recorder<InfRegistrationProgress>(), CancellationToken.None);

        var item = second.Items[0];
        Assert.Equal((InfRegistrationState.Reused, true), (item.State, item.ExistedBeforeRun));
        Assert.Equal((2, 1, 0), (item.Sharing!.LinkedFiles, item.Sharing.SeparateFiles, item.Sharing.UnmappedFiles));
        Assert.False(second.AllShared);
    }

    [Fact]
    public async Task ResolveGivesTheUnpackedInfsFingerprintAndIds()
    {
        using var folder = new TestFolder();
        var unpacked = await TestPackage.unpackAsync(folder);
        var store = new FolderDriverStore(folder.sub("windows"));
        var inf = Path.Combine(unpacked.DirectoryPath, unpacked.InfPaths[0]);
        // Stages directly, without the registrar, to get a published name to resolve.
        var published = store.stage(inf);

        var package = new InstalledInfResolver(store).resolve(published, CancellationToken.None);

        Assert.NotEqual(inf, package.StoreInfPath);
        // The store copy sits at a different path yet yields the unpacked INF's fingerprint, so
        // the fingerprint depends on content.
        Assert.Equal(InstalledInfResolver.fingerprint(inf), package.Fingerprint);
        Assert.Contains(@"PCI\VEN_10DE&DEV_2684&SUBSYS_16F110DE", package.HardwareIds);
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(package.StoreInfPath)!, "nvtest.cat"), "changed");
        // A change to the catalog beside the INF changes the fingerprint too.
        Assert.NotEqual(package.Fingerprint, new InstalledInfResolver(store).resolve(published, CancellationToken.None).Fingerprint);
    }
}
