/*
 * Finds devices that match installed OEM INF packages, the display device class or caller-supplied
 * hardware IDs, and applies a chosen driver to one device at a time. The search resolves each
 * published INF name, gathers the packages' hardware IDs, takes a device snapshot from the backend
 * and opens a probe on each matching device so that evaluate can rank its driver candidates. An
 * update resolves the package again, re-evaluates the device, checks the package a second time
 * just before installing, then reads the device back to choose the result state. Updates from
 * every instance share one static semaphore, and exceptions thrown by the log delegate are
 * discarded.
 */
using FendeDor.Interop;
using FendeDor.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FendeDor.Services;

public sealed class DeviceDriverService : IDeviceDriverService
{
    /// <summary>
    /// Called only through writeLog, which swallows anything the delegate throws.
    /// </summary>
    private readonly Action<string> log;
    private readonly IDeviceDriverBackend backend;
    private readonly IInstalledInfResolver resolver;

    // Acts as the semaphore guarding update operations to ensure serial execution
    private static readonly SemaphoreSlim updateGate = new(1, 1);

    /// <summary>
    /// Device setup class GUID compared with DeviceInformation.ClassGuid; a match on its own is
    /// enough for isDisplayDevice to return true.
    /// </summary>
    private static readonly Guid displayClass =
        new("4d36e968-e325-11ce-bfc1-08002be10318");

    /// <summary>
    /// The native backend receives the same log delegate as the service.
    /// </summary>
    public DeviceDriverService(Action<string> log)
        : this(log, new DeviceDriverNative(log), new InstalledInfResolver()) { }

    /// <summary>
    /// Only log is checked for null; backend and resolver are stored as given.
    /// </summary>
    internal DeviceDriverService(Action<string> log, IDeviceDriverBackend backend, IInstalledInfResolver resolver)
    {
        this.log = log ?? throw new ArgumentNullException(nameof(log));
        this.backend = backend;
        this.resolver = resolver;
    }

    /// <summary>
    /// An empty prepared-ID set means only display-class devices and devices matching a resolved
    /// package can be reported.
    /// </summary>
    public Task<DeviceSearchResult> FindDevicesAsync(IEnumerable<string> publishedInfNames, CancellationToken token)
        => FindDevicesAsync(publishedInfNames, [], token);

    public Task<DeviceSearchResult> FindDevicesAsync(IEnumerable<string> publishedInfNames, IEnumerable<string> preparedHardwareIds, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(publishedInfNames);
        ArgumentNullException.ThrowIfNull(preparedHardwareIds);

        // Duplicate names are removed case-insensitively, so "oem12.inf" and "OEM12.INF" are
        // resolved once. Both inputs are copied on the calling thread before the background task
        // starts.
        var names = publishedInfNames.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var preparedIds = new HashSet<string>(preparedHardwareIds, StringComparer.OrdinalIgnoreCase);
        // Passing the token to Task.Run returns a cancelled task without running the search if the
        // token is already cancelled.
        return Task.Run(() => findDevices(names, preparedIds, token), token);
    }

    /// <summary>
    /// Scans the Windows INF folder for oem*.inf and uses the bare file names as published names.
    /// The directory scan runs inside the task, so I/O errors show up as a faulted task.
    /// </summary>
    public Task<DeviceSearchResult> FindDevicesAsync(CancellationToken token) => Task.Run(() =>
        findDevices(
            Directory.EnumerateFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF"), "oem*.inf").Select(Path.GetFileName).Cast<string>().ToArray(),
            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            token), token);

    /// <summary>
    /// A cancellation while waiting for the gate yields a Cancelled result instead of an exception.
    /// </summary>
    public async Task<DeviceUpdateResult> UpdateAsync(DeviceUpdateTarget target, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(target);
        try
        {
            await updateGate.WaitAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return cancelled(target); }

        // The token is not passed to Task.Run, so once the gate is held updateDevice always runs
        // and handles cancellation itself. The gate is released in finally on every path.
        try { return await Task.Run(() => updateDevice(target, token)).ConfigureAwait(false); }
        finally { updateGate.Release(); }
    }

    public async Task<DeviceUpdateBatchResult> UpdateAllAsync(
        IReadOnlyList<DeviceUpdateTarget> targets,
        IProgress<DeviceUpdateResult>? progress,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(targets);
        var values = targets.ToArray();
        // Instance IDs that differ only in case count as the same device; the whole batch is
        // rejected before any update starts.
        if (values.Select(target => target.DeviceInstanceId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Length)
            throw new ArgumentException("동일한 장치를 두 번 업데이트할 수 없습니다.", nameof(targets));

        var results = new List<DeviceUpdateResult>();
        foreach (var target in values)
        {
            // Remaining targets are skipped without adding results for them.
            if (token.IsCancellationRequested) break;
            var result = await UpdateAsync(target, token).ConfigureAwait(false);
            results.Add(result);
            // A progress handler that throws is logged, and the batch continues.
            if (progress != null) try { progress.Report(result); } catch (Exception error) { writeLog("장치 진행 알림 실패 / " + error.Message); }
            if (result.State == DeviceUpdateState.Cancelled) break;
        }
        // The batch counts as cancelled if the token fired or any single update reported
        // Cancelled.
        return new(results, token.IsCancellationRequested || results.Any(result => result.State == DeviceUpdateState.Cancelled));
    }

    private DeviceSearchResult findDevices(
        IReadOnlyList<string> names,
        IReadOnlySet<string> preparedIds,
        CancellationToken token)
    {
        section("장치 검색");
        var packages = new Dictionary<string, InstalledInfPackage>(StringComparer.OrdinalIgnoreCase);
        var errors = new List<string>();
        foreach (var name in names)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var package = resolver.resolve(name, token);
                // Keyed by the resolved package's own published name, so a later package with the
                // same name replaces an earlier one.
                packages[package.PublishedInfName] = package;
            }
            catch (Exception ex) when (isExpected(ex))
            {
                // One unresolvable name is recorded and the loop moves on. Exceptions outside
                // isExpected, including cancellation, propagate.
                addError(errors, "등록 INF 확인 실패 / " + name + " / " + ex.Message);
            }
        }

        var items = new List<DeviceUpdateItem>();
        // Union of the hardware IDs of every resolved package; device IDs are matched against it.
        var registered = new HashSet<string>(packages.Values.SelectMany(package => package.HardwareIds), StringComparer.OrdinalIgnoreCase);
        var snapshot = backend.getDevices(token);
        // Errors from the backend snapshot join this search's error list and are logged as well.
        foreach (var error in snapshot.Errors) addError(errors, error);
        foreach (var device in snapshot.Devices)
        {
            token.ThrowIfCancellationRequested();
            var displayClassDevice = isDisplayDevice(device);
            var registeredId = device.HardwareIds.Concat(device.CompatibleIds).Any(registered.Contains);
            var preparedId = device.HardwareIds.Concat(device.CompatibleIds).Any(preparedIds.Contains);
            if (displayClassDevice || registeredId || preparedId)
            {
                // Display and prepared-ID devices start with a NoRegisteredDriver fallback. A
                // device matched only through a registered ID starts as null and is dropped unless
                // evaluate returns an item.
                DeviceUpdateItem item = displayClassDevice || preparedId
                    ? new(device, Array.Empty<DeviceDriverCandidate>(), null, DeviceUpdateAvailability.NoRegisteredDriver,
                        "현재 INF 목록에 등록된 호환 드라이버가 없습니다. 하드웨어 ID로 INF를 검색한 뒤 등록해 주세요.")
                    : null!;
                try
                {
                    if (registeredId)
                    {
                        using var probe = backend.openDevice(device.InstanceId, token);
                        // evaluate returns null when no ranked candidate comes from a resolved
                        // package; the fallback is kept in that case.
                        item = evaluate(probe.Device, probe.Drivers, packages) ?? item;
                    }
                }
                catch (Exception ex) when (isExpected(ex))
                {
                    addError(errors, "장치 확인 실패 / " + device.InstanceId + " / " + ex.Message);
                    // After a probe failure, only display and prepared-ID devices stay in the
                    // list, marked CannotVerifyCurrentDriver; a device matched only through a
                    // registered ID is dropped apart from the recorded error.
                    if (displayClassDevice || preparedId)
                        item = new(device, Array.Empty<DeviceDriverCandidate>(), null, DeviceUpdateAvailability.CannotVerifyCurrentDriver,
                            "등록 드라이버의 호환 여부를 확인하지 못했습니다. 장치를 다시 검색해 주세요.");
                }
                if (item != null)
                {
                    items.Add(item);
                    writeLog($"장치 확인 / {item.Device.Name} / {(item.Device.IsPresent ? "연결됨" : "미연결")} / {item.Device.InstanceId} / {item.Message}");
                }
            }
        }
        token.ThrowIfCancellationRequested();
        // A device counts as update-capable only if evaluate produced a Target for it.
        writeLog($"장치 검색 완료 / 장치 {items.Count}개 / 업데이트 가능 {items.Count(item => item.Target != null)}개 / 확인 오류 {errors.Count}개");
        return new(items, errors);
    }

    /// <summary>
    /// Apart from the class GUID, a device also qualifies through a PCI ID with a class-code
    /// segment. For "PCI\VEN_10DE&amp;DEV_1234&amp;CC_030000", the segment "CC_030000" has length
    /// 9, starts with CC_03, and "030000" is all hex, so the result is true. "CC_03" alone has
    /// length 5 and is skipped.
    /// </summary>
    private static bool isDisplayDevice(DeviceInformation device)
    {
        if (device.ClassGuid == displayClass)
            return true;
        foreach (var id in device.HardwareIds.Concat(device.CompatibleIds))
        {
            if (!id.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase))
                continue;
            foreach (var segment in id[4..].Split('&'))
            {
                if (segment.Length is not 7 and not 9 ||
                    !segment.StartsWith("CC_03", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (segment[3..].All(Uri.IsHexDigit))
                    return true;
            }
        }
        return false;
    }

    private DeviceUpdateResult updateDevice(
        DeviceUpdateTarget target,
        CancellationToken token)
    {
        // Stays null until the device is opened, so cancel and failure reports made before that
        // carry no previous driver.
        DeviceDriverInfo? before = null;
        try
        {
            token.ThrowIfCancellationRequested();
            section($"장치 드라이버 업데이트 / {target.DeviceInstanceId}");

            var resolved = resolver.resolve(target.PublishedInfName, token);
            // The fingerprint saved at search time must equal a fresh resolve; otherwise the
            // device is not opened at all.
            if (!same(resolved.Fingerprint, target.PackageFingerprint))
                return report(target, DeviceUpdateState.RescanRequired, false, before, null,
                    "검색 후 등록 패키지가 변경됐습니다. 다시 검색해야 합니다.");

            using var probe = backend.openDevice(target.DeviceInstanceId, token);
            // The backend must open exactly the requested instance; a mismatch becomes an
            // IOException and is reported as Failed.
            if (!same(probe.Device.InstanceId, target.DeviceInstanceId))
                throw new IOException("요청한 장치 인스턴스와 열린 장치가 다릅니다.");
            before = probe.Device.CurrentDriver;
            var packages = new Dictionary<string, InstalledInfPackage>(StringComparer.OrdinalIgnoreCase)
            {
                [resolved.PublishedInfName] = resolved
            };
            // Only the target's package is treated as compatible, but drivers from other packages
            // still take part in the ranking, so a better foreign driver yields
            // BetterDriverExists.
            var item = evaluate(probe.Device, probe.Drivers, packages);
            if (item?.Availability == DeviceUpdateAvailability.ConnectionPending)
                return report(target, DeviceUpdateState.ConnectionPending, false, before, before,
                    item.Message, problem: probe.Device.ProblemCode, deviceName: probe.Device.Name);
            if (item?.Availability == DeviceUpdateAvailability.AlreadyCurrent)
                return report(target, DeviceUpdateState.AlreadyCurrent, false, before, before,
                    item.Message, problem: probe.Device.ProblemCode, deviceName: probe.Device.Name);
            // The recomputed target must equal the requested one in every field. For example, if
            // the candidate's rank changed since the search, the result is RescanRequired.
            if (item?.Target == null || !sameTarget(item.Target, target))
                return report(target, DeviceUpdateState.RescanRequired, false, before, before,
                    item?.Message ?? "요청한 INF와 호환되는 장치를 확인하지 못했습니다.");

            // First cannot come up empty here: sameTarget proved that a non-excluded candidate
            // with these exact fields exists in probe.Drivers.
            var driver = probe.Drivers.First(driver => matchesTarget(driver, target));
            // Second resolve just before installing; the store INF path must also be unchanged.
            var latest = resolver.resolve(target.PublishedInfName, token);
            if (!same(latest.Fingerprint, resolved.Fingerprint) || !same(latest.StoreInfPath, resolved.StoreInfPath))
                return report(target, DeviceUpdateState.RescanRequired, false, before, before,
                    "적용 직전 등록 패키지가 변경됐습니다. 다시 검색해야 합니다.");

            // Elevation is demanded only after every check has passed, so outcomes reported as
            // rescan, pending or already current never reach it.
            backend.demandAdministrator();
            // Last cancellation point; once install starts, the token is no longer checked.
            token.ThrowIfCancellationRequested();
            writeLog($"장치 적용 시작 / {probe.Device.Name} / {target.PublishedInfName} / {target.SectionName}");
            var result = probe.install(driver);
            DeviceDriverInfo? after = null;
            uint? problem = null;
            string? deviceName = null;
            bool? present = null;
            bool reinstallPending = false;
            string detail = "";
            try
            {
                // The read-back is best effort. Its failure only adds text to detail and leaves
                // the install result in charge.
                var updated = probe.readDevice();
                after = updated.CurrentDriver;
                problem = updated.ProblemCode;
                deviceName = updated.Name;
                reinstallPending = updated.ReinstallPending;
                present = updated.IsPresent;
            }
            catch (Exception ex) when (isExpected(ex))
            {
                detail = " / 적용 후 확인 실패: " + ex.Message;
            }
            // The error code is shown as eight uppercase hex digits, and any read-back failure
            // text is appended.
            if (!result.Success)
                return report(target, DeviceUpdateState.Failed, result.RebootRequired, before, after,
                    $"장치 업데이트 실패 (0x{result.ErrorCode:X8}){detail}", result.ErrorCode, problem, deviceName);

            if (result.ConnectionPending)
            {
                // A pending install is confirmed only when the read-back succeeded, the device
                // reports reinstall pending, and IsPresent is exactly false.
                if (!reinstallPending || present != false || detail.Length > 0)
                    return report(target, DeviceUpdateState.VerificationFailed, false, before, after,
                        "연결 시 재설치 예약 상태를 확인하지 못했습니다. 장치를 다시 검색해 주세요." + detail,
                        problem: problem, deviceName: deviceName);
                return report(target, DeviceUpdateState.ConnectionPending, false, before, after,
                    "미연결 장치의 재설치 예약 완료 / 다음 연결 시 Windows가 등록된 호환 드라이버 중 최적의 드라이버를 선택합니다. 현재 드라이버는 아직 변경되지 않았습니다.",
                    problem: problem, deviceName: deviceName);
            }
            // Checked before the problem code and the driver comparison, so a reboot request hides
            // both.
            if (result.RebootRequired)
                return report(target, DeviceUpdateState.RebootRequired, true, before, after,
                    "드라이버 적용 요청 완료 / 재부팅 필요" + detail, problem: problem, deviceName: deviceName);
            // A null problem code (read-back failed) or zero passes this check.
            if (problem is > 0)
                return report(target, DeviceUpdateState.ApplicationRequiredButNotApplied, false, before, after,
                    $"드라이버 적용 요청 완료 / 장치 문제 코드 {problem}", problem: problem, deviceName: deviceName);
            // Compares the read-back driver with the installed candidate by INF, section, version
            // and date; a null after always fails.
            if (!isCurrent(after, driver))
                return report(target, DeviceUpdateState.VerificationFailed, false, before, after,
                    "Windows 설치 호출은 성공했지만 요청한 드라이버의 적용 상태를 확인하지 못했습니다. 장치를 다시 확인해야 합니다." + detail,
                    problem: problem, deviceName: deviceName);
            return report(target, DeviceUpdateState.Installed, false, before, after,
                "장치 드라이버 업데이트 완료", problem: problem, deviceName: deviceName);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The previous driver is reported as unchanged, because this path is reached only
            // before install or from a token check.
            return report(target, DeviceUpdateState.Cancelled, false, before, before, "장치 업데이트 취소 / 적용 전 중단");
        }
        catch (Exception ex) when (isExpected(ex))
        {
            // Win32Exception supplies its native code. A cancellation not caused by this token is
            // not in isExpected and propagates.
            return report(target, DeviceUpdateState.Failed, false, before, null, ex.Message,
                ex is Win32Exception win32 ? win32.NativeErrorCode : null);
        }
    }

    private static DeviceUpdateItem? evaluate(
        DeviceInformation device,
        IReadOnlyList<DeviceDriverCandidate> drivers,
        IReadOnlyDictionary<string, InstalledInfPackage> packages)
    {
        // Candidates are ordered best first: lowest rank, then newest date and highest version. On
        // a full tie the current driver comes first, then names break the tie. Excluded drivers
        // and rank uint.MaxValue never take part.
        var ordered = drivers
            .Where(driver => !driver.IsExcluded && driver.Rank != uint.MaxValue)
            .OrderBy(driver => driver.Rank)
            .ThenByDescending(driver => driver.Date)
            .ThenByDescending(driver => driver.Version)
            .ThenBy(driver => !isCurrent(device.CurrentDriver, driver))
            .ThenBy(driver => driver.PublishedInfName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(driver => driver.SectionName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // candidate is the best-ranked driver whose package was resolved; ordered[0] is the best
        // driver overall.
        var compatible = ordered.Where(driver => packages.ContainsKey(driver.PublishedInfName)).ToArray();
        if (compatible.Length == 0) return null;

        var candidate = compatible[0];
        // An unplugged device already waiting for reinstall is reported as pending before any rank
        // comparison.
        if (!device.IsPresent && device.ReinstallPending)
            return makeItem(DeviceUpdateAvailability.ConnectionPending,
                "연결 시 재설치 대기 / 다음 연결 시 Windows가 등록된 호환 드라이버 중 최적의 드라이버를 선택합니다.");
        // For example, ordered[0] with rank 0 from another INF beats a candidate with rank 0x2000,
        // so compare returns a positive value and no target is produced.
        if (compare(candidate.Rank, candidate.Date, candidate.Version, ordered[0].Rank, ordered[0].Date, ordered[0].Version) > 0)
            return makeItem(DeviceUpdateAvailability.BetterDriverExists, "다른 등록 드라이버가 더 적합합니다.");
        if (isCurrent(device.CurrentDriver, candidate))
            return makeItem(DeviceUpdateAvailability.AlreadyCurrent, "이미 적용된 드라이버입니다.");
        var current = device.CurrentDriver;
        if (current != null)
        {
            // Missing rank, date or version on the current driver are taken from the matching
            // candidate. The second lookup ignores version and date but requires IsInstalled.
            var match = ordered.FirstOrDefault(driver => isCurrent(current, driver)) ??
                ordered.FirstOrDefault(driver => driver.IsInstalled && same(driver.PublishedInfName, current.PublishedInfName) && same(driver.SectionName, current.SectionName));
            var currentRank = current.Rank ?? match?.Rank;
            var currentDate = current.Date ?? match?.Date;
            var currentVersion = current.Version ?? match?.Version;
            if (currentRank == null || currentDate == null || currentVersion == null)
                return makeItem(DeviceUpdateAvailability.CannotVerifyCurrentDriver, "현재 드라이버의 우선순위를 확인하지 못했습니다.");
            // The candidate must be strictly better than the current driver; an exact tie is also
            // refused.
            if (compare(candidate.Rank, candidate.Date, candidate.Version, currentRank.Value, currentDate.Value, currentVersion.Value) >= 0)
                return makeItem(DeviceUpdateAvailability.BetterDriverExists, "현재 드라이버가 같거나 더 적합합니다.");
        }
        var package = packages[candidate.PublishedInfName];
        // The package fingerprint travels with the target, so updateDevice can detect a package
        // that changed after the search.
        var target = new DeviceUpdateTarget(
            device.InstanceId, package.PublishedInfName, package.Fingerprint, candidate.SectionName,
            candidate.Version, candidate.Date, candidate.Rank);
        return new(device, compatible, target, DeviceUpdateAvailability.Available,
            (device.IsPresent ? "업데이트 가능 / " : "미연결 장치 / 연결 시 재설치 가능 / ") + candidate.PublishedInfName);

        DeviceUpdateItem makeItem(DeviceUpdateAvailability state, string message)
            => new(device, compatible, null, state, message);
    }

    /// <summary>
    /// A negative result means the first driver is better: lower rank, then later date, then higher
    /// version. With equal ranks, dates 200 and 100 give 100.CompareTo(200) = -1, so the first
    /// wins.
    /// </summary>
    private static int compare(uint rank, long date, ulong version, uint otherRank, long otherDate, ulong otherVersion)
    {
        var result = rank.CompareTo(otherRank);
        if (result == 0) result = otherDate.CompareTo(date);
        if (result == 0) result = otherVersion.CompareTo(version);
        return result;
    }

    /// <summary>
    /// Rank is not compared; INF and section names match case-insensitively, and version and date
    /// must match exactly.
    /// </summary>
    private static bool isCurrent(DeviceDriverInfo? current, DeviceDriverCandidate candidate)
        => current != null && same(current.PublishedInfName, candidate.PublishedInfName) &&
           same(current.SectionName, candidate.SectionName) && current.Version == candidate.Version &&
           current.Date == candidate.Date;

    /// <summary>
    /// All seven fields must agree, including the fingerprint and rank.
    /// </summary>
    private static bool sameTarget(DeviceUpdateTarget first, DeviceUpdateTarget second)
        => same(first.DeviceInstanceId, second.DeviceInstanceId) && same(first.PublishedInfName, second.PublishedInfName) &&
           same(first.PackageFingerprint, second.PackageFingerprint) && same(first.SectionName, second.SectionName) &&
           first.Version == second.Version && first.Date == second.Date && first.Rank == second.Rank;

    /// <summary>
    /// Unlike isCurrent, this also requires a matching rank and a non-excluded driver.
    /// </summary>
    private static bool matchesTarget(DeviceDriverCandidate driver, DeviceUpdateTarget target)
        => !driver.IsExcluded && same(driver.PublishedInfName, target.PublishedInfName) && same(driver.SectionName, target.SectionName) &&
           driver.Version == target.Version && driver.Date == target.Date && driver.Rank == target.Rank;

    private static bool same(string? first, string? second)
        => string.Equals(first, second, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Exceptions of these types are turned into recorded errors or Failed results; any other
    /// exception propagates to the caller.
    /// </summary>
    private static bool isExpected(Exception error)
        => error is IOException or UnauthorizedAccessException or Win32Exception
           or ArgumentException or InvalidOperationException or NotSupportedException;

    /// <summary>
    /// Used only when the gate wait is cancelled; unlike report, it writes no log entry and leaves
    /// both driver fields null.
    /// </summary>
    private static DeviceUpdateResult cancelled(DeviceUpdateTarget target)
        => new(target.DeviceInstanceId, target.PublishedInfName, DeviceUpdateState.Cancelled, false,
            null, null, "장치 업데이트 취소 / 적용 전 중단");

    /// <summary>
    /// Every result from updateDevice goes through here, so each outcome is logged with its
    /// instance ID and INF name.
    /// </summary>
    private DeviceUpdateResult report(DeviceUpdateTarget target, DeviceUpdateState state, bool reboot,
        DeviceDriverInfo? before, DeviceDriverInfo? after, string message, int? error = null, uint? problem = null, string? deviceName = null)
    {
        writeLog($"장치 업데이트 결과 / {target.DeviceInstanceId} / {target.PublishedInfName} / {message}");
        return new(target.DeviceInstanceId, target.PublishedInfName, state, reboot, before, after, message,
            error, problem, deviceName);
    }

    /// <summary>
    /// The message is both returned in the search result and written to the log.
    /// </summary>
    private void addError(List<string> errors, string message)
    {
        errors.Add(message);
        writeLog(message);
    }

    /// <summary>
    /// A separator line followed by the title marks where each search or update starts in the log.
    /// </summary>
    private void section(string title)
    {
        writeLog("------------------------------------------------");
        writeLog(title);
    }
    /// <summary>
    /// Any exception from the delegate is discarded, so a failing logger cannot abort a search or
    /// an update.
    /// </summary>
    private void writeLog(string message)
    {
        try
        {
            log(message);
        }
        catch (Exception)
        {
        }
    }
}
