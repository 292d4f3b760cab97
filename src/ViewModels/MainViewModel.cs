/*
 * Drives the main window's workflow: listing driver packages, downloading one, extracting and
 * inspecting its INF files, registering a chosen subset of them, and then finding and updating
 * matching devices. Each long step runs under its own CancellationTokenSource linked to the
 * lifetime source and stores it in activeDownload or activeDevice; progress callbacks and finally
 * blocks compare by reference, so a finished or replaced step cannot overwrite the state of a
 * newer one. The busy flags feed IsBusy and the Can* properties, and each flag setter calls
 * refreshCommands so bindings and command enablement are re-evaluated. Dispose sets disposed,
 * which silences change notifications and makes pending continuations return early.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using FendeDor.Models;
using FendeDor.Providers;
using System.Threading;
using FendeDor.Services;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;

namespace FendeDor.ViewModels;
public sealed class MainViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly IDriverProvider provider;
    private readonly IDriverDownloader downloader;
    private readonly IPackageExtractor extractor;
    private readonly IDriverStoreRegistrar registrar;
    private readonly SessionFiles session;
    /// <summary>
    /// Parent of every per-operation token source, so cancelling it in Dispose reaches all running
    /// work at once.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Token source of the current download, extraction or registration step; cancelDownload
    /// cancels it, and each step clears it in finally only if it still holds its own source.
    /// </summary>
    private CancellationTokenSource? activeDownload;
    private DriverPackage? selectedPackage;
    private bool packagesLoading;
    private bool downloading;
    private bool installationStarted;
    private bool disposed;
    private string packageStatus = "";
    private string downloadStatus = "";
    private string downloadedPath = "";
    private long bytesReceived;
    private long? totalBytes;
    private double bytesPerSecond;
    private bool extracting;
    private bool registering;
    private string extractionProgressText = "";
    private string operationText = "";
    private string infStatus = "";
    /// <summary>
    /// Null makes the INF progress bar indeterminate; it starts at 0 so the bar is determinate
    /// before any package is prepared.
    /// </summary>
    private double? infPercentage = 0;
    private double? extractionPercentage;
    /// <summary>
    /// Set only after extraction and INF inspection both succeed; while non-null, package
    /// preparation is disabled and INF selection is enabled.
    /// </summary>
    private PackageExtractionResult? preparedExtraction;
    /// <summary>
    /// Latest download, preparation or registration task, awaited by stopAsync; it starts completed
    /// so stopping before any work returns at once.
    /// </summary>
    private Task preparationTask = Task.CompletedTask;
    private string hardwareIdSearch = "";
    /// <summary>
    /// Debounce request for the hardware ID filter; each edit cancels the previous one before
    /// starting its own.
    /// </summary>
    private CancellationTokenSource? pendingInfFilter;
    /// <summary>
    /// Terms the filter actually uses, split on ';'; an empty array shows every row.
    /// </summary>
    private string[] appliedHardwareIdSearch = [];
    /// <summary>
    /// Maps a relative INF path to its hardware IDs, keyed case-insensitively to match how rows are
    /// looked up by RelativePath.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlySet<string>> infHardwareIds = new Dictionary<string, IReadOnlySet<string>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Source of the running hardware ID index build; clearPreparedInfs cancels it when prepared
    /// INFs are discarded.
    /// </summary>
    private CancellationTokenSource? activeHardwareIndex;
    private IDeviceDriverService? deviceService;
    private CancellationTokenSource? activeDevice;
    /// <summary>
    /// Latest device search or update task, awaited by stopAsync after preparationTask.
    /// </summary>
    private Task deviceTask = Task.CompletedTask;
    private bool deviceBusy;
    private string deviceStatus = "";
    private double devicePercentage;
    private bool deviceSearching;
    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action<string>? LogLineAdded;
    public ObservableCollection<DriverPackage> Packages { get; } = new();
    public ObservableCollection<InfRegistrationRow> InfRegistrations { get; } = new();
    /// <summary>
    /// Filtered view over InfRegistrations; matchesHardwareId decides visibility, and Refresh must
    /// be called whenever the search terms or the ID index change.
    /// </summary>
    public ICollectionView InfRegistrationView { get; }
    public ObservableCollection<DeviceUpdateRow> Devices { get; } = new();
    public string HardwareIdSearch
    {
        get => hardwareIdSearch;
        set
        {
            if (disposed || hardwareIdSearch == value)
            {
                return;
            }
            hardwareIdSearch = value;
            changed();
            // Each edit cancels the previous pending filter and starts a new one linked to
            // lifetime, so only text that stays unchanged for the delay is applied.
            pendingInfFilter?.Cancel();
            var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            pendingInfFilter = request;
            // Not awaited; applyInfFilterAsync handles its own cancellation and disposes the
            // request.
            _ = applyInfFilterAsync(value, request);
        }
    }
    public bool HasInfRegistrations => InfRegistrations.Count > 0;
    public string InfStatus => infStatus;
    public double InfPercentage => infPercentage ?? 0;
    public bool IsInfProgressIndeterminate => infPercentage is null;
    public AsyncCommand RefreshCommand { get; }
    public AsyncCommand DownloadCommand { get; }
    public AsyncParameterCommand InstallPackageCommand { get; }
    public AsyncParameterCommand InstallSelectedInfsCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand CopyUrlCommand { get; }
    /// <summary>
    /// Fixed descriptive text that appears in the log when packages are queried; it is not passed
    /// to the provider.
    /// </summary>
    public string TargetDescription => "NVIDIA GeForce RTX 5090 · Windows 10 64-bit";
    public string PackageStatus
    {
        get => packageStatus;
        private set { packageStatus = value; changed(); }
    }
    public string DownloadStatus
    {
        get => downloadStatus;
        // DisplayStatus returns empty while DownloadStatus is empty, so it is re-raised together
        // with it.
        private set { downloadStatus = value; changed(); changed(nameof(DisplayStatus)); }
    }
    public string DownloadedPath
    {
        get => downloadedPath;
        private set { downloadedPath = value; changed(); }
    }
    public bool PackagesLoading
    {
        get => packagesLoading;
        private set { packagesLoading = value; changed(); changed(nameof(IsProgressIndeterminate)); refreshCommands(); }
    }
    public bool Downloading
    {
        get => downloading;
        private set
        {
            downloading = value;
            changed();
            changed(nameof(IsDownloadIndeterminate));
            changed(nameof(IsProgressIndeterminate));
            refreshCommands();
        }
    }
    public bool Extracting
    {
        get => extracting;
        private set { extracting = value; changed(); changed(nameof(IsProgressIndeterminate)); refreshCommands(); }
    }
    public bool Registering
    {
        get => registering;
        private set { registering = value; changed(); changed(nameof(IsProgressIndeterminate)); refreshCommands(); }
    }
    /// <summary>
    /// Any single busy flag blocks package choice, refresh, device search and INF selection.
    /// </summary>
    public bool IsBusy => PackagesLoading || Downloading || Extracting || Registering || DeviceBusy;
    public bool IsInstalling => Downloading || Extracting || Registering;
    public bool IsPreparing => Downloading || Extracting;
    public bool InstallationStarted
    {
        get => installationStarted;
        private set { installationStarted = value; changed(); changed(nameof(DisplayStatus)); }
    }
    public bool CanChoosePackage => !disposed && !IsBusy;
    public bool IsPackagePreparationEnabled => preparedExtraction is null;
    public bool CanSelectPackage => CanChoosePackage && IsPackagePreparationEnabled;
    public bool CanChooseInfs => CanChoosePackage && preparedExtraction is not null && HasInfRegistrations;
    /// <summary>
    /// Stays true while registering so the INF grid remains browsable; the window swallows clicks
    /// and keys on it during that time.
    /// </summary>
    public bool CanBrowseInfs => CanChooseInfs || Registering;
    /// <summary>
    /// Also requires the selection to still be in Packages, so a package left over from an earlier
    /// listing cannot be downloaded.
    /// </summary>
    public bool CanDownload => CanChoosePackage && SelectedPackage?.DownloadUri is not null && Packages.Contains(SelectedPackage);
    public bool IsDownloadIndeterminate => Downloading && totalBytes is null;
    public double DownloadPercentage
    {
        get
        {
            // E.g. 250,000,000 of 1,000,000,000 bytes gives 25; the clamp keeps 100 if more bytes
            // arrive than announced, and an unknown or zero total gives 0.
            return totalBytes is > 0
                ? Math.Clamp(100.0 * bytesReceived / totalBytes.Value, 0, 100)
                : 0;
        }
    }
    public string DownloadProgressText
    {
        get
        {
            // E.g. 12,345,678 bytes received, unknown total, 2,500,000 B/s gives "12.3 MB · 2.5
            // MB/s · 0%"; the total part appears only when the size is known.
            return $"{bytesReceived / 1_000_000.0:N1} MB" +
                (totalBytes is null ? "" : $" / {totalBytes.Value / 1_000_000.0:N1} MB") +
                $" · {bytesPerSecond / 1_000_000.0:N1} MB/s · " +
                (totalBytes is > 0 ? $"{DownloadPercentage:N1}%" : "0%");
        }
    }
    /// <summary>
    /// Extraction text takes over once set; resetPreparationProgress empties it so the download
    /// text shows again.
    /// </summary>
    public string ProgressText => extractionProgressText.Length > 0 ? extractionProgressText : DownloadProgressText;
    public string DisplayStatus
    {
        get
        {
            // Blank until an installation has started and a status exists; during extraction it
            // shows operationText with its MB detail, otherwise the download line.
            if (!InstallationStarted || DownloadStatus.Length == 0)
            {
                return "";
            }
            return extractionProgressText.Length > 0 ? operationText : DownloadProgressText;
        }
    }
    public double ProgressPercentage => extractionProgressText.Length > 0
        ? extractionPercentage ?? 0
        : DownloadPercentage;
    public bool IsProgressIndeterminate => PackagesLoading ||
        (Extracting ? extractionPercentage is null : IsDownloadIndeterminate);
    /// <summary>
    /// Takes the last URI segment unescaped; e.g. a URI ending in my%20driver.exe gives "my
    /// driver.exe".
    /// </summary>
    public string SelectedFileName => SelectedPackage?.DownloadUri is { } uri
        ? Uri.UnescapeDataString(uri.Segments.LastOrDefault() ?? "") : "";
    public string SelectedUrl => SelectedPackage?.DownloadUri?.AbsoluteUri ?? "";
    public string SelectionHint => SelectedPackage is null
        ? "조회된 드라이버가 없습니다."
        : $"{SelectedPackage.Kind} · {SelectedPackage.Language} · {SelectedPackage.PackageFormat}";

    public DriverPackage? SelectedPackage
    {
        get => selectedPackage;
        set
        {
            // PackagesLoading alone does not freeze the selection, which lets loadPackagesAsync
            // clear it and run the reset below; any other running operation keeps the current
            // package.
            if (Downloading || Extracting || Registering || DeviceBusy || selectedPackage == value)
            {
                return;
            }
            selectedPackage = value;
            // Switching packages discards prepared INFs, devices and all progress, so no state of
            // the previous package survives.
            clearPreparedInfs();
            DownloadedPath = "";
            DownloadStatus = "";
            resetPreparationProgress();
            updateProgress(new DriverDownloadProgress(0, null, 0));
            changed();
            changed(nameof(SelectedFileName));
            changed(nameof(SelectedUrl));
            changed(nameof(SelectionHint));
            refreshCommands();
        }
    }

    public MainViewModel(
        IDriverProvider provider, IDriverDownloader downloader, SessionFiles session,
        IPackageExtractor extractor, IDriverStoreRegistrar registrar,
        IDeviceDriverService? deviceService = null)
    {
        this.provider = provider;
        this.downloader = downloader;
        this.extractor = extractor;
        this.registrar = registrar;
        this.session = session;
        // The filter delegate is attached once here; later changes only call Refresh.
        InfRegistrationView = new ListCollectionView(InfRegistrations) { Filter = matchesHardwareId };
        session.LogLineAdded += onLogLineAdded;
        RefreshCommand = new AsyncCommand(loadPackagesAsync, () => !disposed && !IsBusy);
        // The started task is stored so stopAsync can await a download begun from this command.
        DownloadCommand = new AsyncCommand(() => preparationTask = downloadAsync(), () => CanDownload);
        InstallPackageCommand = new AsyncParameterCommand(installPackageAsync, canInstallPackage);
        InstallSelectedInfsCommand = new AsyncParameterCommand(installSelectedInfsAsync, canInstallSelectedInfs);
        // Enabled only while a step is running and its token source has not been cancelled yet, so
        // cancel cannot be requested twice.
        CancelCommand = new RelayCommand(cancelDownload, () => !disposed && (Downloading || Extracting || Registering) && activeDownload?.IsCancellationRequested == false);
        CopyUrlCommand = new RelayCommand(copyUrl, () => !disposed && SelectedPackage?.DownloadUri is not null);
        // Without an injected service, a DeviceDriverService that writes to the session log is
        // created; this also creates the three device commands.
        initializeDevices(deviceService ?? new DeviceDriverService(session.log));
    }

    public async Task loadPackagesAsync()
    {
        if (disposed || IsBusy)
        {
            return;
        }
        // PackagesLoading is set first so IsBusy blocks re-entry; clearing SelectedPackage then
        // also clears prepared INFs and devices through its setter.
        PackagesLoading = true;
        SelectedPackage = null;
        Packages.Clear();
        DownloadedPath = "";
        DownloadStatus = "";
        resetPreparationProgress();
        updateProgress(new DriverDownloadProgress(0, null, 0));
        PackageStatus = "";
        try
        {
            log("------------------------------------------------");
            log("드라이버 목록 조회");
            log($"NVIDIA 드라이버 조회 시작 / 조회 기준: {TargetDescription}");
            // Only the lifetime token is used, so CancelCommand cannot stop a listing;
            // activeDownload is never set here.
            var result = await provider.FindPackagesAsync(lifetime.Token);
            if (disposed || lifetime.IsCancellationRequested)
            {
                return;
            }
            // Sorted case-insensitively by Kind; OrderBy is stable, so the provider's order within
            // one kind is kept.
            foreach (var package in result.Packages.OrderBy(package => package.Kind, StringComparer.OrdinalIgnoreCase))
            {
                Packages.Add(package);
            }
            SelectedPackage = Packages.FirstOrDefault();
            PackageStatus = Packages.Count == 0 ? "드라이버를 찾지 못했습니다." : "";
            if (result.Warnings.Count > 0)
            {
                // Empty parts are dropped before joining: with packages and warnings ["A", "B"]
                // the status is "A / B"; with no packages the not-found message leads.
                PackageStatus = string.Join(" / ", new[] { PackageStatus }.Concat(result.Warnings).Where(message => message.Length > 0));
            }
            log($"NVIDIA 드라이버 목록 조회 완료 / {Packages.Count}개");
            foreach (var package in Packages)
            {
                log($"패키지 / {package.Kind} / {package.Version} / {package.ReleaseDate} / {package.Language} / {package.FileSize}");
            }
            if (Packages.Count == 0)
            {
                log("드라이버를 찾지 못했습니다.");
            }
            foreach (var warning in result.Warnings)
            {
                log($"조회 경고: {warning}");
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Cancellation caused by disposal is swallowed above; any other failure is shown in
            // PackageStatus and logged with full detail.
            if (disposed)
            {
                return;
            }
            PackageStatus = $"드라이버 정보를 가져오지 못했습니다. {exception.Message}";
            log($"조회 실패: {exception}");
        }
        finally
        {
            // Runs on every exit path, including after disposal, so commands are refreshed again.
            PackagesLoading = false;
        }
    }

    private bool canInstallPackage(object? value) =>
        CanChoosePackage && value is DriverPackage package && package.DownloadUri is not null &&
        Packages.Contains(package);
    public Task installPackageAsync(object? value)
    {
        if (!canInstallPackage(value))
        {
            return Task.CompletedTask;
        }
        // The setter resets state only when the package actually changes, so clearPreparedInfs is
        // called explicitly as well to clear a repeated preparation of the same package.
        SelectedPackage = (DriverPackage)value!;
        clearPreparedInfs();
        preparationTask = prepareSelectedPackageAsync();
        return preparationTask;
    }
    /// <summary>
    /// Cancels any hardware index build and resets INF rows, the ID index, devices and INF
    /// progress; runs on every package change and before each preparation.
    /// </summary>
    private void clearPreparedInfs()
    {
        clearDevices();
        preparedExtraction = null;
        activeHardwareIndex?.Cancel();
        infHardwareIds = new Dictionary<string, IReadOnlySet<string>>(StringComparer.OrdinalIgnoreCase);
        InfRegistrations.Clear();
        setInfProgress("", 0);
        changed(nameof(HasInfRegistrations));
        refreshCommands();
    }

    /// <summary>
    /// Downloads the package, extracts it under a new token source, inspects and indexes its INFs
    /// concurrently, and on success searches for devices.
    /// </summary>
    private async Task prepareSelectedPackageAsync()
    {
        // Captured before the download because the steps below always work on this package.
        var package = SelectedPackage!;
        await downloadAsync();
        // An empty DownloadedPath means the download was cancelled, failed or did not start, so
        // preparation stops here.
        if (disposed || DownloadedPath.Length == 0)
        {
            return;
        }

        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // A new source for the extraction phase; downloadAsync has already cleared its own source
        // from activeDownload in its finally block.
        activeDownload = request;
        Extracting = true;
        var prepared = false;
        setExtractionProgress("압축 해제 준비 중…", null);
        var progress = new Progress<PackageExtractionProgress>(value =>
        {
            // Reports that arrive after cancellation, after the phase ended or after another step
            // replaced activeDownload are dropped.
            if (disposed || !Extracting || request.IsCancellationRequested || !ReferenceEquals(activeDownload, request))
            {
                return;
            }
            DownloadStatus = value.Status;
            // Text before the first '(' becomes the operation label, e.g. "Unpacking (3/10)" gives
            // "Unpacking".
            setExtractionProgress(value.Status.Split('(')[0].TrimEnd(), value.Percentage, value.TotalBytes);
        });
        try
        {
            DownloadStatus = "드라이버 패키지를 검증합니다…";
            log("------------------------------------------------");
            log("패키지 검증 및 압축 해제");
            log($"패키지 검증 및 직접 압축 해제 시작 / {DownloadedPath}");
            var result = await extractor.ExtractAsync(package, DownloadedPath, progress, request.Token);
            request.Token.ThrowIfCancellationRequested();
            if (disposed)
            {
                return;
            }
            DownloadStatus = $"{(result.Reused ? "기존 압축 해제 파일 재사용" : "압축 해제 완료")} · INF {result.InfPaths.Count}개 확인. 드라이버 등록은 아직 수행되지 않았습니다.";
            log($"{DownloadStatus} / {result.DirectoryPath}");
            foreach (var inf in result.InfPaths)
            {
                log($"INF 확인 / {inf}");
            }
            // Resolves each INF path against the extraction directory and back, then removes
            // case-insensitive duplicates and sorts; e.g. "a\..\Display\x.inf" and "display\X.inf"
            // become the single entry "Display\x.inf".
            var paths = result.InfPaths.Select(path => Path.GetRelativePath(result.DirectoryPath, Path.GetFullPath(Path.Combine(result.DirectoryPath, path)))).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray();
            result = result with { InfPaths = paths };
            setExtractionProgress("압축 해제 완료", 100);
            setInfProgress("INF 확인 중...", null);
            // Linked to the extraction token, so cancelling preparation also stops indexing, while
            // clearPreparedInfs can stop only the index.
            var hardwareRequest = CancellationTokenSource.CreateLinkedTokenSource(request.Token);
            activeHardwareIndex = hardwareRequest;
            Task<IReadOnlyList<InfRegistrationProgress>> inspection = registrar.InspectAsync(result, request.Token);
            // WhenAll rethrows an inspection failure into the catch below; loadHardwareIndexAsync
            // handles its own errors and never faults this await.
            await Task.WhenAll(loadHardwareIndexAsync(result, hardwareRequest), inspection);
            request.Token.ThrowIfCancellationRequested();
            if (disposed)
            {
                return;
            }
            // Stored only after both tasks finish and holding the normalized paths, so INF
            // selection never sees a half-built result.
            preparedExtraction = result;
            // The inspection task has already completed, so this await only reads its rows.
            foreach (var item in await inspection)
            {
                updateInfRow(item);
            }
            setExtractionProgress("패키지 준비 완료", 100);
            setInfProgress($"INF {paths.Length}개 준비 완료", 100);
            log($"INF {paths.Length}개 준비 완료 / 목록에서 등록할 INF를 선택한 뒤 설치를 누르세요.");
            prepared = true;
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
            if (disposed)
            {
                return;
            }
            DownloadStatus = "패키지 준비를 취소했습니다. 생성된 미완료 폴더는 로그를 확인해 주세요.";
            // Only a bar still spinning is reset; a finished INF bar keeps its value.
            if (IsInfProgressIndeterminate)
            {
                setInfProgress("INF 확인 취소", 0);
            }
            setExtractionProgress("패키지 준비 취소", null);
            log(DownloadStatus);
        }
        catch (Exception exception)
        {
            if (disposed)
            {
                return;
            }
            DownloadStatus = $"패키지 준비 실패: {exception.Message}";
            if (IsInfProgressIndeterminate)
            {
                setInfProgress("INF 확인 실패", 0);
            }
            setExtractionProgress("패키지 준비 실패", null);
            log($"패키지 준비 실패: {exception}");
        }
        finally
        {
            if (ReferenceEquals(activeDownload, request))
            {
                activeDownload = null;
            }
            Extracting = false;
            // After a cancel, progress is cleared and InstallationStarted reset, so DisplayStatus
            // goes blank.
            if (request.IsCancellationRequested)
            {
                resetCancelledProgress();
            }
        }
        if (prepared && !disposed && !request.IsCancellationRequested)
        {
            // Runs after the finally so Extracting is already false; inside the try,
            // CanChoosePackage would be false and searchDevicesAsync would return without
            // searching.
            await searchDevicesAsync();
        }
    }
    /// <summary>
    /// Keeps only rows still in the collection and visible through the current filter, so selected
    /// rows hidden by a search are never registered.
    /// </summary>
    private string[] selectedInfPaths(object? value) => value is IEnumerable enumerable
        ? enumerable.OfType<InfRegistrationRow>().Where(row => InfRegistrations.Contains(row) && InfRegistrationView.Contains(row))
            .Select(row => row.RelativePath).Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase).ToArray()
        : [];
    private bool canInstallSelectedInfs(object? value) => CanChooseInfs && selectedInfPaths(value).Length > 0;
    public Task installSelectedInfsAsync(object? value)
    {
        if (!canInstallSelectedInfs(value))
        {
            return Task.CompletedTask;
        }
        // Copies the prepared result with only the chosen paths, leaving preparedExtraction itself
        // unchanged.
        var batch = preparedExtraction! with { InfPaths = selectedInfPaths(value) };
        preparationTask = installInfBatchAsync(batch);
        return preparationTask;
    }
    private async Task installInfBatchAsync(PackageExtractionResult batch)
    {
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        activeDownload = request;
        InstallationStarted = true;
        Registering = true;
        var completed = false;
        try
        {
            // The registrar reports a cancelled run in its result; the catch below covers
            // cancellation thrown before or during the call.
            completed = await registerInfsAsync(batch, request);
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
            if (disposed)
            {
                return;
            }
            // The bar keeps its current percentage so the user sees how far registration got.
            setInfProgress("INF 등록 중단", InfPercentage);
            log("INF 등록을 중단했습니다. 이미 등록한 패키지는 유지됩니다.");
        }
        catch (Exception exception)
        {
            if (disposed)
            {
                return;
            }
            setInfProgress("INF 등록 실패", InfPercentage);
            log($"INF 등록 실패: {exception}");
        }
        finally
        {
            if (ReferenceEquals(activeDownload, request))
            {
                activeDownload = null;
            }
            Registering = false;
        }
        if (completed && !disposed && !request.IsCancellationRequested)
        {
            // As after preparation, device search starts only after Registering is cleared so
            // CanChoosePackage allows it.
            await searchDevicesAsync();
        }
    }

    private async Task<bool> registerInfsAsync(PackageExtractionResult extraction, CancellationTokenSource request)
    {
        log("------------------------------------------------");
        log($"선택한 INF 하드링크 등록 / {extraction.InfPaths.Count}개");
        // selectedInfPaths already removed case-insensitive duplicates, which this dictionary
        // needs because a repeated key would throw.
        var batchItems = extraction.InfPaths.ToDictionary(path => path, path => new InfRegistrationProgress(path, InfRegistrationState.Pending), StringComparer.OrdinalIgnoreCase);
        foreach (var item in batchItems.Values)
        {
            // Rows in the batch are first reset to Pending, so earlier results of the same INFs
            // are not shown as current.
            updateInfRow(item);
        }
        setInfProgress("INF 등록 준비 중...", null);

        var progress = new Progress<InfRegistrationProgress>(value =>
        {
            // Reports for paths outside this batch, or from a replaced or finished step, are
            // ignored.
            if (disposed || !Registering || !ReferenceEquals(activeDownload, request) || !batchItems.ContainsKey(value.RelativePath))
            {
                return;
            }
            batchItems[value.RelativePath] = value;
            updateInfRow(value);
            // After a cancel request rows still update, but the overall text keeps the stopping
            // message set by cancelDownload.
            if (request.IsCancellationRequested)
            {
                return;
            }
            var registeredCount = batchItems.Values.Count(item => item.State is InfRegistrationState.Registered or InfRegistrationState.Reused);
            var handledCount = batchItems.Values.Count(item => item.State != InfRegistrationState.Pending);
            // E.g. 4 INFs with 2 registered or reused, 1 failed, 1 pending: the text shows 3 / 4
            // and the bar 50%; Math.Max avoids division by zero for an empty batch.
            setInfProgress($"INF 등록 중... ({handledCount} / {extraction.InfPaths.Count})", 100.0 * registeredCount / Math.Max(1, extraction.InfPaths.Count));
        });
        var result = await registrar.RegisterAsync(extraction, progress, request.Token);
        if (disposed)
        {
            return false;
        }
        foreach (var item in result.Items)
        {
            updateInfRow(item);
        }
        var handled = result.Items.Count(item => item.State is InfRegistrationState.Registered or InfRegistrationState.Reused);
        var failed = result.Items.Any(item => item.State == InfRegistrationState.Failed);
        var resultText = result.Cancelled
            ? $"INF 등록 중단 · {handled}/{extraction.InfPaths.Count}개 등록. 등록한 패키지는 유지됩니다."
            : failed
                ? $"INF 등록 실패 · {handled}/{extraction.InfPaths.Count}개 등록. 로그를 확인해 주세요."
                : $"INF {handled}개 등록 완료 · 장치 업데이트는 아직 수행하지 않았습니다.";
        // The bar counts only registered or reused INFs, so failures leave it below 100.
        setInfProgress($"{(result.Cancelled ? "INF 등록 중단" : failed ? "INF 등록 실패" : "INF 등록 완료")} ({handled} / {extraction.InfPaths.Count})", 100.0 * handled / Math.Max(1, extraction.InfPaths.Count));
        log("------------------------------------------------");
        log("INF 등록 결과");
        log(resultText);
        // True only when the registrar reports completion and returned one item per path; callers
        // search devices only in that case.
        return result.Completed && result.Items.Count == extraction.InfPaths.Count;
    }

    /// <summary>
    /// With terms set, a row is shown only if its INF has an index entry and any term matches its
    /// IDs, so rows whose INF could not be read are hidden during a search.
    /// </summary>
    private bool matchesHardwareId(object value)
    {
        if (appliedHardwareIdSearch.Length == 0)
        {
            return true;
        }
        return value is InfRegistrationRow row
            && infHardwareIds.TryGetValue(row.RelativePath, out var ids)
            && appliedHardwareIdSearch.Any(id => InfHardwareMatcher.matches(id, ids));
    }
    /// <summary>
    /// Skips the debounce: cancels any pending filter and writes the backing field directly, so the
    /// setter does not start a new delayed filter, then applies the text now.
    /// </summary>
    public void searchHardwareIdsImmediately(string text)
    {
        if (disposed)
        {
            return;
        }
        pendingInfFilter?.Cancel();
        pendingInfFilter = null;
        if (hardwareIdSearch != text)
        {
            hardwareIdSearch = text;
            changed(nameof(HardwareIdSearch));
        }
        applyInfFilter(text);
    }
    private void applyInfFilter(string text)
    {
        // E.g. " PCI\VEN_1; ;pci\ven_1 ;ACPI\X" gives ["PCI\VEN_1", "ACPI\X"]: entries are
        // trimmed, blanks dropped and duplicates removed ignoring case.
        appliedHardwareIdSearch = text.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        InfRegistrationView.Refresh();
        // The filter changes which selected rows count, so install enablement is re-evaluated.
        InstallSelectedInfsCommand.refresh();
    }
    private async Task applyInfFilterAsync(string text, CancellationTokenSource request)
    {
        try
        {
            await Task.Delay(300, request.Token);
            // Only the request still stored in pendingInfFilter may apply its text; a newer edit
            // has replaced older ones.
            if (disposed || request.IsCancellationRequested
                || !ReferenceEquals(pendingInfFilter, request))
            {
                return;
            }
            applyInfFilter(text);
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
        }
        finally
        {
            if (ReferenceEquals(pendingInfFilter, request))
            {
                pendingInfFilter = null;
            }
            // This method owns the request and disposes it on every exit path.
            request.Dispose();
        }
    }
    private async Task loadHardwareIndexAsync(
        PackageExtractionResult extraction, CancellationTokenSource request)
    {
        try
        {
            var errors = new ConcurrentQueue<string>();
            var result = await Task.Run(() =>
            {
                var results = new ConcurrentDictionary<string, IReadOnlySet<string>>(StringComparer.OrdinalIgnoreCase);
                // Uses half the processors, but never fewer than two workers.
                Parallel.ForEach(extraction.InfPaths, new ParallelOptions
                {
                    MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount / 2),
                    CancellationToken = request.Token,
                }, inf =>
                {
                    request.Token.ThrowIfCancellationRequested();
                    // Same normalization as prepareSelectedPackageAsync, so the keys match the
                    // rows' RelativePath.
                    var root = Path.GetFullPath(Path.Combine(
                        extraction.DirectoryPath, inf));
                    var relative = Path.GetRelativePath(extraction.DirectoryPath, root);
                    try
                    {
                        results[relative] = InfHardwareMatcher.readHardwareIds(root);
                    }
                    catch (Exception exception) when (exception is IOException or Win32Exception or UnauthorizedAccessException)
                    {
                        // Read errors are queued per INF and logged after the parallel loop, so
                        // one unreadable INF does not stop the others.
                        errors.Enqueue($"INF 검색 정보 확인 실패 / {relative} / {exception.Message}");
                    }
                });
                return results;
            }, request.Token);
            // Results of a cancelled or superseded build are discarded.
            if (disposed || request.IsCancellationRequested
                || !ReferenceEquals(activeHardwareIndex, request))
            {
                return;
            }
            // Replaces the whole index; matchesHardwareId reads it on the Refresh that follows.
            infHardwareIds = result;
            InfRegistrationView.Refresh();
            InstallSelectedInfsCommand.refresh();
            foreach (var error in errors)
            {
                log(error);
            }
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Other failures are logged only when this build is still the current one.
            if (!disposed && ReferenceEquals(activeHardwareIndex, request))
            {
                log($"INF 검색 정보 확인 실패 / {exception.Message}");
            }
        }
        finally
        {
            if (ReferenceEquals(activeHardwareIndex, request))
            {
                activeHardwareIndex = null;
            }
            request.Dispose();
        }
    }

    /// <summary>
    /// Finds the row by case-insensitive path and updates it in place; the first report for a path
    /// adds a new row instead.
    /// </summary>
    private void updateInfRow(InfRegistrationProgress progress)
    {
        for (var index = 0; index < InfRegistrations.Count; index++)
        {
            if (InfRegistrations[index].Progress.RelativePath.Equals(
                progress.RelativePath, StringComparison.OrdinalIgnoreCase))
            {
                InfRegistrations[index].update(progress);
                return;
            }
        }
        InfRegistrations.Add(new InfRegistrationRow(progress));
        changed(nameof(HasInfRegistrations));
        changed(nameof(CanChooseInfs));
    }

    public async Task downloadAsync()
    {
        if (!CanDownload || SelectedPackage is null)
        {
            return;
        }
        // Setting this makes DisplayStatus show download progress.
        InstallationStarted = true;
        var package = SelectedPackage;
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // Stored before Downloading is set, so the CancelCommand predicate evaluated in that
        // setter sees an uncancelled source.
        activeDownload = request;
        Downloading = true;
        DownloadedPath = "";
        resetPreparationProgress();
        DownloadStatus = "기존 다운로드 파일을 확인합니다…";
        updateProgress(new DriverDownloadProgress(0, null, 0));
        var transferStarted = false;
        // Throttles logging: the first report logs the transfer start and starts the timer, later
        // reports log at most once every five seconds.
        var progressLogTimer = new System.Diagnostics.Stopwatch();
        var progress = new Progress<DriverDownloadProgress>(value =>
        {
            if (disposed || request.IsCancellationRequested || !ReferenceEquals(activeDownload, request))
            {
                return;
            }
            updateProgress(value);
            DownloadStatus = "드라이버 다운로드 중…";
            if (!transferStarted)
            {
                transferStarted = true;
                progressLogTimer.Start();
                log($"다운로드 전송 시작 / {DownloadProgressText}");
            }
            else if (progressLogTimer.Elapsed >= TimeSpan.FromSeconds(5))
            {
                progressLogTimer.Restart();
                log($"다운로드 진행 / {DownloadProgressText}");
            }
        });
        try
        {
            log("------------------------------------------------");
            log("드라이버 다운로드");
            log($"다운로드 준비 / {package.Kind} / {package.Version} / {package.Language}");
            log($"기존 다운로드 파일 확인 / {package.DownloadUri}");
            var result = await downloader.DownloadAsync(package, progress, request.Token);
            request.Token.ThrowIfCancellationRequested();
            if (disposed)
            {
                return;
            }
            // Final progress uses the actual file size; a reused file reports zero speed because
            // nothing was transferred.
            var length = new FileInfo(result.Path).Length;
            updateProgress(new DriverDownloadProgress(length, length, result.Reused ? 0 : bytesPerSecond));
            DownloadedPath = result.Path;
            DownloadStatus = result.Reused
                ? "기존 다운로드 파일 재사용 · 드라이버 설치는 아직 수행되지 않았습니다."
                : "다운로드 완료 · 드라이버 설치는 아직 수행되지 않았습니다.";
            log($"{(result.Reused ? "기존 다운로드 파일 재사용" : "다운로드 완료")} / {result.Path}");
            log($"{DownloadProgressText} / 드라이버 설치는 아직 수행되지 않았습니다.");
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
            if (disposed)
            {
                return;
            }
            DownloadStatus = "다운로드를 취소했습니다. 다시 시작할 수 있습니다.";
            log("다운로드 취소");
        }
        catch (Exception exception)
        {
            if (disposed)
            {
                return;
            }
            DownloadStatus = $"다운로드 실패: {exception.Message}";
            log($"다운로드 실패: {exception}");
        }
        finally
        {
            // Clears activeDownload only if no later step has replaced it.
            if (ReferenceEquals(activeDownload, request))
            {
                activeDownload = null;
            }
            Downloading = false;
            if (request.IsCancellationRequested)
            {
                resetCancelledProgress();
            }
        }
    }

    /// <summary>
    /// One source covers download, extraction and registration, so the same call cancels whichever
    /// of them runs.
    /// </summary>
    public void cancelDownload()
    {
        if (disposed || activeDownload is null || activeDownload.IsCancellationRequested)
        {
            return;
        }
        log(Registering ? "INF 등록 취소 요청 · 현재 INF 처리 완료 후 중단"
            : Extracting ? "패키지 준비 취소 요청" : "다운로드 취소 요청");
        activeDownload.Cancel();
        if (Registering)
        {
            // Registration stops only after the current INF, so the percentage is kept as it is.
            setInfProgress("현재 INF 처리 완료 후 중단합니다...", InfPercentage);
        }
        else
        {
            DownloadStatus = Extracting ? "패키지 준비를 취소하고 있습니다…" : "다운로드를 취소하고 있습니다…";
        }
        CancelCommand.refresh();
    }
    /// <summary>
    /// Requests cancellation of both kinds of work and waits for the latest tasks; it does not
    /// dispose the view model.
    /// </summary>
    public async Task stopAsync()
    {
        cancelDownload();
        cancelDevices();
        await preparationTask;
        await deviceTask;
    }

    private void resetCancelledProgress()
    {
        InstallationStarted = false;
        resetPreparationProgress();
        updateProgress(new DriverDownloadProgress(0, null, 0));
    }
    /// <summary>
    /// Clears extraction text so ProgressText and ProgressPercentage fall back to the download
    /// values.
    /// </summary>
    private void resetPreparationProgress()
    {
        extractionProgressText = "";
        operationText = "";
        extractionPercentage = null;
        changed(nameof(DisplayStatus));
        changed(nameof(ProgressText));
        changed(nameof(ProgressPercentage));
        changed(nameof(IsProgressIndeterminate));
    }
    private void setInfProgress(string status, double? percentage)
    {
        infStatus = status;
        // The value is clamped to 0–100; e.g. 120 is stored as 100, and null stays null for an
        // indeterminate bar.
        infPercentage = percentage is { } value ? Math.Clamp(value, 0, 100) : null;
        changed(nameof(InfStatus));
        changed(nameof(InfPercentage));
        changed(nameof(IsInfProgressIndeterminate));
    }
    private void setExtractionProgress(string status, double? percentage, long? byteLength = null)
    {
        // E.g. status "Unpacking…" at 40% of 500,000,000 bytes gives operationText "Unpacking...
        // (200.0 / 500.0 MB)" and extractionProgressText "Unpacking… · 40.0%"; a status ending in
        // '중' gets "..." appended.
        operationText = status.Replace("…", "...", StringComparison.Ordinal);
        if (operationText.EndsWith("중", StringComparison.Ordinal))
        {
            operationText += "...";
        }
        extractionPercentage = percentage is { } value ? Math.Clamp(value, 0, 100) : null;
        if (byteLength is { } length && extractionPercentage is { } currentPercentage)
        {
            operationText +=
                $" ({length * (currentPercentage / 100) / 1_000_000.0:N1} / " +
                $"{length / 1_000_000.0:N1} MB)";
        }
        extractionProgressText = status + (extractionPercentage is null
            ? "" : $" · {extractionPercentage.Value:N1}%");
        changed(nameof(DisplayStatus));
        changed(nameof(ProgressText));
        changed(nameof(ProgressPercentage));
        changed(nameof(IsProgressIndeterminate));
    }
    /// <summary>
    /// Raises every property derived from the byte counts, including the combined progress ones
    /// that fall back to download values.
    /// </summary>
    private void updateProgress(DriverDownloadProgress value)
    {
        bytesReceived = value.BytesReceived;
        totalBytes = value.TotalBytes;
        bytesPerSecond = value.BytesPerSecond;
        changed(nameof(DownloadProgressText));
        changed(nameof(DisplayStatus));
        changed(nameof(DownloadPercentage));
        changed(nameof(IsDownloadIndeterminate));
        changed(nameof(ProgressText));
        changed(nameof(ProgressPercentage));
        changed(nameof(IsProgressIndeterminate));
    }
    private void copyUrl()
    {
        // Clipboard access can throw, so the failure is shown in the status instead of escaping
        // the command.
        try { Clipboard.SetText(SelectedUrl); }
        catch (Exception exception) { DownloadStatus = "주소를 복사하지 못했습니다: " + exception.Message; }
    }
    private void log(string message) => session.log(message);
    public string getLogText() => session.getLogText();
    /// <summary>
    /// Forwarding stops once disposed.
    /// </summary>
    private void onLogLineAdded(string line)
    {
        if (!disposed)
        {
            LogLineAdded?.Invoke(line);
        }
    }
    /// <summary>
    /// Central re-evaluation point called by every busy flag setter; the null checks cover commands
    /// not yet assigned.
    /// </summary>
    private void refreshCommands()
    {
        changed(nameof(IsBusy));
        changed(nameof(IsInstalling));
        changed(nameof(IsPreparing));
        changed(nameof(CanChoosePackage));
        changed(nameof(IsPackagePreparationEnabled));
        changed(nameof(CanSelectPackage));
        changed(nameof(CanChooseInfs));
        changed(nameof(CanDownload));
        changed(nameof(CanBrowseInfs));
        RefreshCommand?.refresh();
        DownloadCommand?.refresh();
        InstallPackageCommand?.refresh();
        InstallSelectedInfsCommand?.refresh();
        CancelCommand?.refresh();
        CopyUrlCommand?.refresh();
        changed(nameof(CanChooseDevices));
        SearchDevicesCommand?.refresh();
        UpdateDevicesCommand?.refresh();
        CancelDevicesCommand?.refresh();
    }
    /// <summary>
    /// CallerMemberName fills in the calling property's name; nothing is raised after disposal.
    /// </summary>
    private void changed([CallerMemberName] string? name = null)
    {
        if (!disposed)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
    /// <summary>
    /// Does not wait for running work; stopAsync does that. Setting disposed first silences
    /// notifications and lets continuations return early.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        session.LogLineAdded -= onLogLineAdded;
        lifetime.Cancel();
        activeDownload?.Cancel();
        lifetime.Dispose();
    }

    /// <summary>
    /// Assigned in initializeDevices, which the constructor calls.
    /// </summary>
    public AsyncCommand SearchDevicesCommand { get; private set; } = null!;
    public AsyncParameterCommand UpdateDevicesCommand { get; private set; } = null!;
    public RelayCommand CancelDevicesCommand { get; private set; } = null!;
    public bool DeviceBusy
    {
        get => deviceBusy;
        private set { deviceBusy = value; changed(); refreshCommands(); }
    }
    public bool DeviceSearching
    {
        get => deviceSearching;
        private set { deviceSearching = value; changed(); }
    }
    public bool CanChooseDevices => !disposed && !IsBusy && Devices.Count > 0;
    public string DeviceStatus
    {
        get => deviceStatus;
        private set { deviceStatus = value; changed(); }
    }
    public double DevicePercentage
    {
        get => devicePercentage;
        private set { devicePercentage = value; changed(); }
    }

    private void initializeDevices(IDeviceDriverService service)
    {
        deviceService = service;
        SearchDevicesCommand = new AsyncCommand(searchDevicesAsync,
            () => CanChoosePackage);
        UpdateDevicesCommand = new AsyncParameterCommand(updateDevicesAsync,
            value => CanChooseDevices && selectedDevices(value).Length > 0);
        CancelDevicesCommand = new RelayCommand(cancelDevices,
            () => !disposed && DeviceBusy && activeDevice?.IsCancellationRequested == false);
    }
    /// <summary>
    /// Published names of rows that were registered or reused and have a non-empty name,
    /// deduplicated ignoring case.
    /// </summary>
    private string[] registeredPackages() => InfRegistrations
        .Where(row => row.Progress.State is InfRegistrationState.Registered
            or InfRegistrationState.Reused && row.PublishedName.Length > 0)
        .Select(row => row.PublishedName)
        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// Keeps selected rows that are still listed and have an update target.
    /// </summary>
    private DeviceUpdateRow[] selectedDevices(object? value) => value is IEnumerable enumerable
        ? enumerable.OfType<DeviceUpdateRow>()
            .Where(row => Devices.Contains(row) && row.Target is not null)
            .Distinct().ToArray()
        : [];
    private void clearDevices()
    {
        Devices.Clear();
        DevicePercentage = 0;
        DeviceStatus = "";
    }

    public Task searchDevicesAsync()
    {
        if (!CanChoosePackage)
        {
            return Task.CompletedTask;
        }
        // Passes the registered published names and every indexed hardware ID of the prepared
        // INFs.
        deviceTask = searchDeviceCoreAsync(registeredPackages());
        return deviceTask;
    }
    private async Task searchDeviceCoreAsync(string[] names)
    {
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        activeDevice = request;
        DeviceBusy = true;
        DeviceSearching = true;
        DevicePercentage = 0;
        DeviceStatus = "장치 검색 중...";
        try
        {
            var result = await deviceService!.FindDevicesAsync(
                names, infHardwareIds.Values.SelectMany(ids => ids), request.Token);
            request.Token.ThrowIfCancellationRequested();
            if (disposed)
            {
                return;
            }
            // The list is replaced only after a successful search, so a cancelled or failed search
            // keeps the previous rows.
            Devices.Clear();
            foreach (var item in result.Devices)
            {
                Devices.Add(new DeviceUpdateRow(item));
            }
            DeviceStatus = $"장치 {result.Devices.Count}개 · 업데이트 가능 {result.Updates.Count}개"
                + (result.Errors.Count == 0 ? "" : $" · 확인 오류 {result.Errors.Count}개");
            DevicePercentage = 100;
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
            DeviceStatus = "장치 검색 취소";
        }
        catch (Exception exception)
        {
            DeviceStatus = "장치 검색 실패 · 로그 확인";
            log($"장치 검색 실패 / {exception}");
        }
        finally
        {
            // Cleared unconditionally, since device work does not overlap while DeviceBusy blocks
            // new device commands.
            activeDevice = null;
            DeviceSearching = false;
            DeviceBusy = false;
        }
    }
    public Task updateDevicesAsync(object? value)
    {
        if (!CanChooseDevices)
        {
            return Task.CompletedTask;
        }
        var selected = selectedDevices(value);
        if (selected.Length == 0)
        {
            return Task.CompletedTask;
        }
        deviceTask = updateDeviceCoreAsync(selected);
        return deviceTask;
    }
    /// <summary>
    /// Updates the selected devices one at a time; per-device exceptions become Failed or Cancelled
    /// results so the loop continues with the rest.
    /// </summary>
    private async Task updateDeviceCoreAsync(DeviceUpdateRow[] selected)
    {
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        activeDevice = request;
        DeviceBusy = true;
        DevicePercentage = 0;
        var reboot = false;
        var completed = 0;
        var failures = 0;
        var connectionPending = 0;
        try
        {
            foreach (var row in selected)
            {
                // Cancellation is checked between devices, so the current device always finishes
                // first.
                if (request.IsCancellationRequested)
                {
                    break;
                }
                var target = row.Target!;
                row.start();
                DeviceStatus = $"장치 적용 중... ({completed + 1} / {selected.Length})";
                DeviceUpdateResult result;
                try
                {
                    result = await deviceService!.UpdateAsync(target, request.Token);
                }
                catch (OperationCanceledException) when (request.IsCancellationRequested)
                {
                    result = new(target.DeviceInstanceId, target.PublishedInfName,
                        DeviceUpdateState.Cancelled, false,
                        row.Item.Device.CurrentDriver, null, "업데이트 취소");
                }
                catch (Exception exception)
                {
                    log($"장치 업데이트 실패 / {exception}");
                    result = new(target.DeviceInstanceId, target.PublishedInfName,
                        DeviceUpdateState.Failed, false,
                        row.Item.Device.CurrentDriver, null, exception.Message);
                }
                row.finish(result);
                reboot |= result.RebootRequired;
                if (result.State == DeviceUpdateState.ConnectionPending)
                {
                    connectionPending++;
                }
                // Installed, reboot required, already current, cancelled and connection pending
                // count as non-failures; any other state counts as a failure.
                if (result.State is not (DeviceUpdateState.Installed or DeviceUpdateState.RebootRequired
                    or DeviceUpdateState.AlreadyCurrent or DeviceUpdateState.Cancelled or DeviceUpdateState.ConnectionPending))
                {
                    failures++;
                }
                completed++;
                DevicePercentage = 100.0 * completed / selected.Length;
            }
            // Label priority is cancelled, then failures, then all pending; e.g. 3 selected, all
            // connection pending: the scheduled label with (3 / 3) and a pending count of 3.
            DeviceStatus = $"{(request.IsCancellationRequested ? "업데이트 중단" : failures > 0 ? "업데이트 확인 필요" : connectionPending > 0 && connectionPending == completed ? "적용 예약" : "업데이트 완료")} ({completed} / {selected.Length})"
                + (connectionPending > 0 ? $" · 연결 대기 {connectionPending}개" : "")
                + (reboot ? " · 재부팅 필요" : "");
            log(DeviceStatus);
        }
        finally
        {
            activeDevice = null;
            DeviceBusy = false;
        }
    }
    /// <summary>
    /// Cancels a running search or update; the status text depends on which one is active.
    /// </summary>
    public void cancelDevices()
    {
        if (activeDevice is null || activeDevice.IsCancellationRequested)
        {
            return;
        }
        activeDevice.Cancel();
        DeviceStatus = DeviceSearching ? "검색 취소 중..." : "현재 장치 완료 후 중단...";
        log(DeviceStatus);
        CancelDevicesCommand.refresh();
    }
}
