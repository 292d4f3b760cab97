using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using FendeDor.Models;
using FendeDor.Services;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace FendeDor.Interop;

internal interface IDeviceDriverBackend
{
    DeviceEnumerationResult getDevices(CancellationToken token);

    IDeviceDriverProbe openDevice(string instanceId, CancellationToken token);

    void demandAdministrator();
}

/// <summary>
/// One opened device with its compatible driver list; install must be given one of Drivers.
/// </summary>
internal interface IDeviceDriverProbe : IDisposable
{
    DeviceInformation Device { get; }

    IReadOnlyList<DeviceDriverCandidate> Drivers { get; }

    NativeDeviceInstallResult install(DeviceDriverCandidate driver);

    DeviceInformation readDevice();
}

/// <summary>
/// Windows' device manager through SetupAPI, newdev and cfgmgr32. Windows only.
/// </summary>
internal sealed class DeviceDriverNative : IDeviceDriverBackend
{
    private readonly Action<string> log;

    public DeviceDriverNative(Action<string> log) => this.log = log;

    /// <summary>
    /// Every device, present or not. A device that fails to read becomes an error text.
    /// </summary>
    public DeviceEnumerationResult getDevices(CancellationToken token)
    {
        using var set = SetupDiGetClassDevsW(IntPtr.Zero, null, IntPtr.Zero, digcfAllClasses);
        if (set.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        var devices = new List<DeviceInformation>();
        var errors = new List<string>();
        var data = new SpDevinfoData { cbSize = (uint)Marshal.SizeOf<SpDevinfoData>() };
        for (uint index = 0; SetupDiEnumDeviceInfo(set, index, ref data); index++)
        {
            token.ThrowIfCancellationRequested();
            try { devices.Add(read(set, ref data)); }
            catch (Exception exception) when (exception is Win32Exception or IOException or UnauthorizedAccessException or ArgumentException)
            {
                errors.Add($"장치 읽기 실패 / {index} / {exception.Message}");
            }
        }
        if (Marshal.GetLastWin32Error() is var error and not errorNoMoreItems) errors.Add($"장치 목록 읽기 중단 / 0x{error:X8}");
        log($"장치 목록 / {devices.Count}개 / 읽기 오류 {errors.Count}개");
        return new(devices, errors);
    }

    public IDeviceDriverProbe openDevice(string instanceId, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var set = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        if (set.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var data = new SpDevinfoData { cbSize = (uint)Marshal.SizeOf<SpDevinfoData>() };
            if (!SetupDiOpenDeviceInfoW(set, instanceId, IntPtr.Zero, 0, ref data)) throw new Win32Exception(Marshal.GetLastWin32Error(), "장치를 열지 못했습니다: " + instanceId);
            return new Probe(set, data, token);
        }
        catch
        {
            set.Dispose();
            throw;
        }
    }

    public void demandAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("장치 드라이버 적용에는 관리자 권한이 필요합니다.");
    }

    private sealed class Probe : IDeviceDriverProbe
    {
        private readonly DeviceInfoSet set;
        private SpDevinfoData data;
        private readonly List<(DeviceDriverCandidate Candidate, SpDrvinfoData Native)> drivers = new();

        public Probe(DeviceInfoSet set, SpDevinfoData data, CancellationToken token)
        {
            this.set = set;
            this.data = data;
            Device = read(set, ref this.data);
            if (!SetupDiBuildDriverInfoList(set, ref this.data, spditCompatDriver)) throw new Win32Exception(Marshal.GetLastWin32Error());
            var native = new SpDrvinfoData { cbSize = (uint)Marshal.SizeOf<SpDrvinfoData>() };
            for (uint index = 0; SetupDiEnumDriverInfoW(set, ref this.data, spditCompatDriver, index, ref native); index++)
            {
                token.ThrowIfCancellationRequested();
                var detail = new SpDrvinfoDetailData { cbSize = (uint)Marshal.SizeOf<SpDrvinfoDetailData>() };
                // The fixed part is filled even when the hardware ID list does not fit.
                if (!SetupDiGetDriverInfoDetailW(set, ref this.data, ref native, ref detail, detail.cbSize, out _) && Marshal.GetLastWin32Error() != errorInsufficientBuffer)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                var parameters = new SpDrvinstallParams { cbSize = (uint)Marshal.SizeOf<SpDrvinstallParams>() };
                if (!SetupDiGetDriverInstallParamsW(set, ref this.data, ref native, ref parameters)) throw new Win32Exception(Marshal.GetLastWin32Error());
                drivers.Add((new DeviceDriverCandidate(Path.GetFileName(detail.InfFileName), detail.InfFileName, detail.SectionName, native.Description,
                    native.MfgName, native.ProviderName, parameters.Rank, native.DriverVersion, native.DriverDate, parameters.Flags), native));
            }
            Drivers = drivers.Select(driver => driver.Candidate).ToArray();
        }

        public DeviceInformation Device { get; }

        public IReadOnlyList<DeviceDriverCandidate> Drivers { get; }

        /// <summary>
        /// A present device gets the driver now through DiInstallDevice. An absent one is marked
        /// CONFIGFLAG_REINSTALL, so Windows installs the best registered driver on its next
        /// connection, and the result says ConnectionPending.
        /// </summary>
        public NativeDeviceInstallResult install(DeviceDriverCandidate driver)
        {
            var native = drivers.First(pair => ReferenceEquals(pair.Candidate, driver) || pair.Candidate == driver).Native;
            if (!Device.IsPresent)
            {
                var flags = configFlags(set, ref data);
                var value = BitConverter.GetBytes(flags | configflagReinstall);
                var marked = SetupDiSetDeviceRegistryPropertyW(set, ref data, spdrpConfigFlags, value, (uint)value.Length);
                return new(marked, false, marked ? 0 : Marshal.GetLastWin32Error(), true);
            }
            if (!SetupDiSetSelectedDriverW(set, ref data, ref native)) return new(false, false, Marshal.GetLastWin32Error());
            var success = DiInstallDevice(IntPtr.Zero, set, ref data, ref native, 0, out var reboot);
            return new(success, reboot, success ? 0 : Marshal.GetLastWin32Error());
        }

        public DeviceInformation readDevice() => read(set, ref data);

        public void Dispose() => set.Dispose();
    }

    /// <summary>
    /// Name is the friendly name, else the description. The current driver comes from the
    /// device's driver key; Windows keeps no rank there.
    /// </summary>
    private static DeviceInformation read(DeviceInfoSet set, ref SpDevinfoData data)
    {
        var buffer = new char[1024];
        if (!SetupDiGetDeviceInstanceIdW(set, ref data, buffer, (uint)buffer.Length, out var length)) throw new Win32Exception(Marshal.GetLastWin32Error());
        var instanceId = new string(buffer, 0, (int)Math.Max(0, length - 1));
        var name = text(readProperty(set, ref data, spdrpFriendlyName)).FirstOrDefault() ?? text(readProperty(set, ref data, spdrpDeviceDesc)).FirstOrDefault() ?? instanceId;
        var flags = configFlags(set, ref data);
        var present = CM_Get_DevNode_Status(out var status, out var problem, data.DevInst, 0) == crSuccess;
        return new DeviceInformation(instanceId, name, data.ClassGuid, text(readProperty(set, ref data, spdrpHardwareId)), text(readProperty(set, ref data, spdrpCompatibleIds)),
            readDriver(set, ref data)!, present && (status & dnHasProblem) != 0 ? problem : null, present, (flags & configflagReinstall) != 0);
    }

    /// <summary>
    /// Null for a device without a driver key. DriverVersion "32.0.15.6094" is encoded as four
    /// 16-bit parts; the date comes from DriverDateData (a FILETIME), else from DriverDate "m-d-yyyy".
    /// </summary>
    private static DeviceDriverInfo? readDriver(DeviceInfoSet set, ref SpDevinfoData data)
    {
        var handle = SetupDiOpenDevRegKey(set, ref data, dicsFlagGlobal, 0, diregDrv, keyRead);
        if (handle.IsInvalid) return null;
        using var key = RegistryKey.FromHandle(handle);
        if (key.GetValue("InfPath") is not string inf) return null;
        ulong? version = key.GetValue("DriverVersion") is string versionText && Version.TryParse(versionText, out var parsed) ? encodeVersion(parsed) : null;
        long? date = key.GetValue("DriverDateData") is byte[] { Length: 8 } raw ? BitConverter.ToInt64(raw)
            : key.GetValue("DriverDate") is string dateText && DateTime.TryParseExact(dateText, "M-d-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var day) ? day.ToFileTimeUtc()
            : null;
        return new DeviceDriverInfo(inf, key.GetValue("InfSection") as string ?? "", version, date);
    }

    /// <summary>
    /// Four 16-bit parts, as SetupAPI encodes DriverVersion: 32.0.15.6094 gives 0x0020_0000_000F_17CE.
    /// </summary>
    internal static ulong encodeVersion(Version version)
        => ((ulong)(ushort)version.Major << 48) | ((ulong)(ushort)version.Minor << 32)
           | ((ulong)(ushort)Math.Max(0, version.Build) << 16) | (ushort)Math.Max(0, version.Revision);

    /// <summary>
    /// The device's CONFIGFLAG_* bits; 0 when none are stored.
    /// </summary>
    private static uint configFlags(DeviceInfoSet set, ref SpDevinfoData data)
        => readProperty(set, ref data, spdrpConfigFlags) is { Length: >= 4 } bytes ? BitConverter.ToUInt32(bytes) : 0u;

    /// <summary>
    /// Null when the device has no such property.
    /// </summary>
    private static byte[]? readProperty(DeviceInfoSet set, ref SpDevinfoData data, uint property)
    {
        SetupDiGetDeviceRegistryPropertyW(set, ref data, property, out _, null, 0, out var required);
        if (Marshal.GetLastWin32Error() != errorInsufficientBuffer) return null;
        var buffer = new byte[required];
        return SetupDiGetDeviceRegistryPropertyW(set, ref data, property, out _, buffer, required, out _) ? buffer : throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// A REG_SZ or REG_MULTI_SZ value as its strings, in order.
    /// </summary>
    private static IReadOnlyList<string> text(byte[]? value)
        => value is null ? [] : System.Text.Encoding.Unicode.GetString(value).Split('\0', StringSplitOptions.RemoveEmptyEntries);

    private const uint digcfAllClasses = 0x4, spditCompatDriver = 2, dicsFlagGlobal = 1, diregDrv = 2, keyRead = 0x20019;
    private const uint spdrpDeviceDesc = 0x0, spdrpHardwareId = 0x1, spdrpCompatibleIds = 0x2, spdrpConfigFlags = 0xA, spdrpFriendlyName = 0xC;
    private const uint configflagReinstall = 0x20, dnHasProblem = 0x400, crSuccess = 0;
    private const int errorInsufficientBuffer = 122, errorNoMoreItems = 259;

    internal sealed class DeviceInfoSet : SafeHandleZeroOrMinusOneIsInvalid
    {
        public DeviceInfoSet() : base(true) { }

        protected override bool ReleaseHandle() => SetupDiDestroyDeviceInfoList(handle);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SpDevinfoData
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SpDrvinfoData
    {
        public uint cbSize;
        public uint DriverType;
        public UIntPtr Reserved;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Description;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string MfgName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string ProviderName;
        public long DriverDate;
        public ulong DriverVersion;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SpDrvinfoDetailData
    {
        public uint cbSize;
        public uint InfDateLow;
        public uint InfDateHigh;
        public uint CompatIDsOffset;
        public uint CompatIDsLength;
        public UIntPtr Reserved;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string SectionName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string InfFileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string DrvDescription;
        public char HardwareID;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SpDrvinstallParams
    {
        public uint cbSize;
        public uint Rank;
        public uint Flags;
        public IntPtr PrivateData;
        public uint Reserved;
    }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern DeviceInfoSet SetupDiGetClassDevsW(IntPtr classGuid, string? enumerator, IntPtr parent, uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern DeviceInfoSet SetupDiCreateDeviceInfoList(IntPtr classGuid, IntPtr parent);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(DeviceInfoSet set, uint index, ref SpDevinfoData data);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiOpenDeviceInfoW(DeviceInfoSet set, string instanceId, IntPtr parent, uint flags, ref SpDevinfoData data);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstanceIdW(DeviceInfoSet set, ref SpDevinfoData data, char[] buffer, uint size, out uint required);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(DeviceInfoSet set, ref SpDevinfoData data, uint property, out uint type, byte[]? buffer, uint size, out uint required);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiSetDeviceRegistryPropertyW(DeviceInfoSet set, ref SpDevinfoData data, uint property, byte[] buffer, uint size);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern SafeRegistryHandle SetupDiOpenDevRegKey(DeviceInfoSet set, ref SpDevinfoData data, uint scope, uint profile, uint keyType, uint access);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiBuildDriverInfoList(DeviceInfoSet set, ref SpDevinfoData data, uint driverType);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiEnumDriverInfoW(DeviceInfoSet set, ref SpDevinfoData data, uint driverType, uint index, ref SpDrvinfoData driver);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDriverInfoDetailW(DeviceInfoSet set, ref SpDevinfoData data, ref SpDrvinfoData driver, ref SpDrvinfoDetailData detail, uint size, out uint required);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDriverInstallParamsW(DeviceInfoSet set, ref SpDevinfoData data, ref SpDrvinfoData driver, ref SpDrvinstallParams parameters);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiSetSelectedDriverW(DeviceInfoSet set, ref SpDevinfoData data, ref SpDrvinfoData driver);

    [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool DiInstallDevice(IntPtr parent, DeviceInfoSet set, ref SpDevinfoData data, ref SpDrvinfoData driver, uint flags, out bool needReboot);

    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint devInst, uint flags);
}
