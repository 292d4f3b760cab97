using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace FendeDor.Interop;

/// <summary>
/// The Windows Driver Store calls that registration and device search rest on.
/// </summary>
internal interface IDriverStore
{
    /// <summary>
    /// Published INF names, e.g. "oem12.inf".
    /// </summary>
    IReadOnlyList<string> getPublishedInfs();

    /// <summary>
    /// The INF's path inside the store's FileRepository folder.
    /// </summary>
    string getStoreInfPath(string publishedInfName);

    /// <summary>
    /// Stages the package of an INF and returns its published name; a package already staged with
    /// the same content keeps its existing name.
    /// </summary>
    string stage(string infPath);

    void createHardLink(string link, string existing);
}

internal sealed class WindowsDriverStore : IDriverStore
{
    private const int errorInsufficientBuffer = 122;
    private const uint spostPath = 1;

    public IReadOnlyList<string> getPublishedInfs()
        => Directory.EnumerateFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF"), "oem*.inf")
            .Select(Path.GetFileName).Cast<string>().ToArray();

    public string getStoreInfPath(string publishedInfName)
        => callWithBuffer((buffer, size) => (SetupGetInfDriverStoreLocationW(publishedInfName, IntPtr.Zero, null, buffer, size, out var required), required));

    public string stage(string infPath)
        => Path.GetFileName(callWithBuffer((buffer, size) => (SetupCopyOEMInfW(Path.GetFullPath(infPath), null, spostPath, 0, buffer, size, out var required, IntPtr.Zero), required)));

    public void createHardLink(string link, string existing)
    {
        if (!CreateHardLinkW(link, existing, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "하드링크 생성 실패: " + link);
    }

    /// <summary>
    /// Calls once with a MAX_PATH buffer and again with the size the call asks for.
    /// </summary>
    private static string callWithBuffer(Func<char[], uint, (bool Success, uint Required)> call)
    {
        var buffer = new char[260];
        var (success, required) = call(buffer, (uint)buffer.Length);
        if (!success && Marshal.GetLastWin32Error() == errorInsufficientBuffer)
        {
            buffer = new char[required];
            (success, _) = call(buffer, required);
        }
        if (!success) throw new Win32Exception(Marshal.GetLastWin32Error());
        return new string(buffer, 0, Array.IndexOf(buffer, '\0') is var end and >= 0 ? end : buffer.Length);
    }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupGetInfDriverStoreLocationW(string fileName, IntPtr alternatePlatformInfo, string? localeName, char[] returnBuffer, uint returnBufferSize, out uint requiredSize);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupCopyOEMInfW(string sourceInfFileName, string? oemSourceMediaLocation, uint oemSourceMediaType, uint copyStyle, char[] destinationInfFileName, uint destinationInfFileNameSize, out uint requiredSize, IntPtr destinationInfFileNameComponent);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLinkW(string fileName, string existingFileName, IntPtr securityAttributes);
}
