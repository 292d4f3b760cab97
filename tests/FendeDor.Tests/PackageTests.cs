/*
 * Tests package extraction through TestPackage: a first unpack, verified reuse, refusal of a
 * tampered directory and refusal of unsupported inputs. It also checks path validation in
 * SevenZipArchive and InfHardwareMatcher's INF reading and ID matching. Each test works in its own
 * TestFolder.
 */
using System.Text;
using FendeDor.Interop;
using FendeDor.Models;
using FendeDor.Services;

namespace FendeDor.Tests;

public class PackageTests
{
    private static readonly string testInf = Path.Combine("Display.Driver", "nv_test.inf");

    [Fact]
    public async Task ExtractUnpacksEveryFileThenReusesAfterVerifying()
    {
        using var folder = new TestFolder();
        var first = await TestPackage.unpackAsync(folder);

        Assert.False(first.Reused);
        Assert.Equal(folder.sub("store", "576.52-test"), first.DirectoryPath);
        Assert.Equal([testInf, Path.Combine("HDAudio", "nv_other.inf")], first.InfPaths);
        // Four extracted files, not counting JSON records such as the extraction record checked
        // below.
        Assert.Equal(4, Directory.GetFiles(first.DirectoryPath, "*", SearchOption.AllDirectories).Count(path => !path.EndsWith(".json")));
        // Latin1 maps each byte to one character, so the first two bytes read as the "MZ"
        // executable header.
        Assert.StartsWith("MZ", File.ReadAllText(Path.Combine(first.DirectoryPath, "Display.Driver", "nvtest.dll"), Encoding.Latin1));
        Assert.True(File.Exists(Path.Combine(first.DirectoryPath, ".syravan-extraction.json")));

        // The same call again verifies the existing directory and reuses it instead of unpacking.
        var second = await TestPackage.unpackAsync(folder);
        Assert.True(second.Reused);
        Assert.Equal(first.InfPaths, second.InfPaths);
    }

    [Fact]
    public async Task ChangedUnpackedFileIsRefusedWithoutBeingOverwritten()
    {
        using var folder = new TestFolder();
        var first = await TestPackage.unpackAsync(folder);
        var catalog = Path.Combine(first.DirectoryPath, "Display.Driver", "nvtest.cat");
        File.WriteAllText(catalog, "changed catalog file content");

        // The tampered catalog makes the unpack throw, and the edited file is left as it is.
        await Assert.ThrowsAsync<InvalidDataException>(() => TestPackage.unpackAsync(folder));
        Assert.Equal("changed catalog file content", File.ReadAllText(catalog));
    }

    [Fact]
    public async Task OnlyNvidiaExePackagesAreAccepted()
    {
        using var folder = new TestFolder();
        var zip = folder.sub("576.52-test.zip");
        File.Copy(TestPackage.Source, zip);
        var extractor = TestPackage.extractor(folder);
        var progress = new Recorder<PackageExtractionProgress>();

        // A .zip path for an NVIDIA package gives InvalidDataException; a package of another
        // provider gives NotSupportedException.
        await Assert.ThrowsAsync<InvalidDataException>(() => extractor.ExtractAsync(TestPackage.package(), zip, progress, CancellationToken.None));
        await Assert.ThrowsAsync<NotSupportedException>(() => extractor.ExtractAsync(TestPackage.package("amd"), TestPackage.Source, progress, CancellationToken.None));
    }

    [Fact]
    public void ArchivePathsStayInsideTheTarget()
    {
        var root = Path.Combine(Path.GetTempPath(), "target");
        // "x\.." collapses and backslashes become the platform separator. A trailing slash is
        // dropped.
        Assert.Equal(Path.Combine("Display.Driver", "nv.inf"), SevenZipArchive.validateRelativePath(@"Display.Driver\x\..\nv.inf", root));
        Assert.Equal(Path.Combine("a", "b"), SevenZipArchive.validateRelativePath("a/b/", root));
        // Rejects empty names, parent escapes, rooted and drive-relative paths, and ".".
        foreach (var bad in new[] { "", "../outside.inf", @"a\..\..\outside", "/etc/passwd", "C:evil", "." })
            Assert.Throws<InvalidDataException>(() => SevenZipArchive.validateRelativePath(bad, root));
    }

    [Fact]
    public async Task ReadHardwareIdsTakesTheNamedDecoratedModelsInEveryEncoding()
    {
        using var folder = new TestFolder();
        var unpacked = await TestPackage.unpackAsync(folder);
        var inf = Path.Combine(unpacked.DirectoryPath, testInf);
        var expected = new[] { @"PCI\VEN_10DE&DEV_2684", @"PCI\VEN_10DE&DEV_2684&SUBSYS_16F110DE", @"PCI\VEN_10DE&DEV_2B85" };

        // Compared after sorting because the order of the returned IDs is not fixed. A UTF-16 copy
        // must give the same set.
        Assert.Equal(expected.Order(), InfHardwareMatcher.readHardwareIds(inf).Order());
        var utf16 = folder.sub("utf16.inf");
        File.WriteAllText(utf16, File.ReadAllText(inf), Encoding.Unicode);
        Assert.Equal(expected.Order(), InfHardwareMatcher.readHardwareIds(utf16).Order());
        Assert.Throws<FileNotFoundException>(() => InfHardwareMatcher.readHardwareIds(folder.sub("none.inf")));
    }

    [Fact]
    public void MatchesTheTermOrALessSpecificFormIgnoringCase()
    {
        IReadOnlySet<string> ids = new HashSet<string>([@"PCI\VEN_10DE&DEV_2684&SUBSYS_16F110DE"], StringComparer.OrdinalIgnoreCase);

        Assert.True(InfHardwareMatcher.matches(@"pci\ven_10de&dev_2684&subsys_16f110de", ids));
        // A more specific term matches when a less specific form of it is in the set. Plain
        // DEV_2684 is less specific than the stored ID, so it does not match.
        Assert.True(InfHardwareMatcher.matches(@"PCI\VEN_10DE&DEV_2684&SUBSYS_16F110DE&REV_A1", ids));
        Assert.False(InfHardwareMatcher.matches(@"PCI\VEN_10DE&DEV_2684", ids));
        Assert.False(InfHardwareMatcher.matches(@"PCI\VEN_10DE&DEV_2685&SUBSYS_16F110DE", ids));
    }
}
