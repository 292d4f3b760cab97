// Stand-in for the Windows Driver Store (SetupCopyOEMInf, SetupGetInfDriverStoreLocation and
// CreateHardLink) behind IDriverStore, on a root folder it is given: INF holds the published
// oemN.inf copies, FileRepository one folder per staged package. Staging copies the INF's folder
// the way Windows stages a package; an INF already staged with the same content keeps its name.
// Hard links go through the OS (link(2)).
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using FendeDor.Interop;

namespace FendeDor.Stubs;

internal sealed class FolderDriverStore : IDriverStore
{
    private readonly string infFolder;
    private readonly string repository;

    public FolderDriverStore(string root)
    {
        infFolder = Directory.CreateDirectory(Path.Combine(root, "INF")).FullName;
        repository = Directory.CreateDirectory(Path.Combine(root, "FileRepository")).FullName;
    }

    public IReadOnlyList<string> getPublishedInfs()
        => Directory.GetFiles(infFolder, "oem*.inf").Select(Path.GetFileName).Cast<string>().Order().ToArray();

    /// <summary>
    /// The package folder is named after the INF and its content, e.g. "nv_test.inf_3F2A...".
    /// </summary>
    public string getStoreInfPath(string publishedInfName)
    {
        var published = Path.Combine(infFolder, Path.GetFileName(publishedInfName));
        if (!File.Exists(published)) throw new FileNotFoundException("등록되지 않은 INF입니다: " + publishedInfName, published);
        var suffix = "_" + hash(published);
        var package = Directory.GetDirectories(repository, "*" + suffix).FirstOrDefault()
            ?? throw new FileNotFoundException("DriverStore 패키지를 찾지 못했습니다: " + publishedInfName);
        var name = Path.GetFileName(package);
        return Path.Combine(package, name[..^suffix.Length]);
    }

    public string stage(string infPath)
    {
        var key = hash(infPath);
        foreach (var published in getPublishedInfs())
            if (hash(Path.Combine(infFolder, published)) == key) return published;
        copy(Path.GetDirectoryName(Path.GetFullPath(infPath))!, Path.Combine(repository, Path.GetFileName(infPath).ToLowerInvariant() + "_" + key));
        var number = 0;
        while (File.Exists(Path.Combine(infFolder, $"oem{number}.inf"))) number++;
        File.Copy(infPath, Path.Combine(infFolder, $"oem{number}.inf"));
        return $"oem{number}.inf";
    }

    public void createHardLink(string link, string existing)
    {
        if (FolderDriverStore.link(existing, link) != 0)
            throw new IOException($"하드링크 생성 실패 / {link} / errno {Marshal.GetLastPInvokeError()}");
    }

    private static void copy(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        foreach (var folder in Directory.GetDirectories(source)) copy(folder, Path.Combine(target, Path.GetFileName(folder)));
    }

    private static string hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)))[..16];

    [DllImport("libc", SetLastError = true)]
    private static extern int link(string existing, string link);
}
