/*
 * Turns one device's update item into a bindable row, and builds its display text from the item
 * or, once an update has run, from its result. Wherever the result has a value (name, installed
 * driver, message, problem code), that value is used before the device's own data. The caller
 * calls start before applying an update and finish with its outcome. Each of these raises
 * PropertyChanged once, with no property name, so every computed column refreshes together.
 */
using System.ComponentModel;
using FendeDor.Models;

namespace FendeDor.ViewModels;

public sealed class DeviceUpdateRow : INotifyPropertyChanged
{
    public DeviceUpdateRow(DeviceUpdateItem item) { Item = item; }
    public event PropertyChangedEventHandler PropertyChanged;
    public DeviceUpdateItem Item { get; }
    public DeviceUpdateResult Result { get; private set; }
    public bool Updating { get; private set; }
    public string Name => Result?.DeviceName ?? Item.Device.Name;
    public bool IsPresent => Item.Device.IsPresent;
    public IReadOnlyList<string> HardwareIds => Item.Device.HardwareIds;
    public IReadOnlyList<string> CompatibleIds => Item.Device.CompatibleIds;
    public bool HasHardwareIds => HardwareIds.Count > 0;
    /// <summary>
    /// Returns null once a result exists unless that result was cancelled or failed. It also
    /// returns null while the device is disconnected and still has a reinstall pending.
    /// </summary>
    public DeviceUpdateTarget Target => (IsPresent || !Item.Device.ReinstallPending) &&
        Result is null or { State: DeviceUpdateState.Cancelled or DeviceUpdateState.Failed } ? Item.Target : null;
    public string CurrentVersion => formatVersion(Result?.After?.Version ?? Item.Device.CurrentDriver?.Version);
    /// <summary>
    /// With no chosen target, this shows the first compatible driver's version, or a dash if the
    /// list is empty.
    /// </summary>
    public string TargetVersion => formatVersion(Item.Target?.Version ?? Item.CompatibleDrivers.FirstOrDefault()?.Version);
    public string Details => string.Join(Environment.NewLine, new string[]
        {
            Name, "연결 상태: " + (IsPresent ? "연결됨" : "미연결"), Item.Device.InstanceId,
            "하드웨어 ID: " + string.Join(Environment.NewLine, HardwareIds),
            "현재: " + (Result?.After?.PublishedInfName ?? Item.Device.CurrentDriver?.PublishedInfName ?? "없음"),
            "후보: " + string.Join(", ", Item.CompatibleDrivers.Select(static driver => driver.PublishedInfName).Distinct()),
            Result?.Message ?? Item.Message,
            "장치 문제 코드: " + (Result?.ProblemCode ?? Item.Device.ProblemCode)?.ToString()
        });
    /// <summary>
    /// The in-progress text wins over any result, and a result wins over the item's availability.
    /// Any result state not listed falls to the failure text.
    /// </summary>
    public string Status => Updating ? "적용 중..." : Result is { } result ? result.State switch
    {
        DeviceUpdateState.Installed => "완료", DeviceUpdateState.RebootRequired => "재부팅",
        DeviceUpdateState.AlreadyCurrent => "이미 적용", DeviceUpdateState.RescanRequired => "재검색",
        DeviceUpdateState.Cancelled => "취소", DeviceUpdateState.ApplicationRequiredButNotApplied => "장치 문제",
        DeviceUpdateState.VerificationFailed => "확인 필요", DeviceUpdateState.ConnectionPending => "연결 대기",
        _ => "실패"
    } : Item.Availability switch
    {
        DeviceUpdateAvailability.Available => "적용 가능", DeviceUpdateAvailability.AlreadyCurrent => "이미 적용",
        DeviceUpdateAvailability.BetterDriverExists => "기존 유지", DeviceUpdateAvailability.NoRegisteredDriver => "설치 필요",
        DeviceUpdateAvailability.ConnectionPending => "연결 대기", _ => "확인 필요"
    };
    public void start() { Updating = true; notify(); }
    /// <summary>
    /// Result is set before Updating is cleared, so the single notification sees both changes.
    /// </summary>
    public void finish(DeviceUpdateResult result) { Result = result; Updating = false; notify(); }
    void notify() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    static string formatVersion(ulong? value) => value is { } raw
        ? $"{raw >> 48}.{(raw >> 32) & 0xffff}.{(raw >> 16) & 0xffff}.{raw & 0xffff}" : "—";
}
