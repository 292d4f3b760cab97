/*
 * Hosts the main view: it binds the view model, loads packages once the window is loaded, and
 * turns events on the INF and device grids into view-model calls. Log lines from the view model
 * are queued under a lock and drained on the dispatcher in batches, so a burst of lines causes few
 * text box updates. Closing while work runs is put off until stopAsync finishes, after which the
 * window closes itself and disposes the view model.
 */
using System.Linq;
using System.ComponentModel;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using FendeDor.ViewModels;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace FendeDor.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel viewModel;
    private readonly object pendingLogLock = new();
    private readonly Queue<string> pendingLogLines = new();
    private bool logDrainScheduled;
    private bool closed;
    private bool waitingForStop;
    private bool closeAfterStop;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();

        // Read from the assembly's metadata entry with key "BuildNumber"; "unknown" is shown when
        // it is absent.
        var buildNumber = typeof(MainWindow).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(attribute => attribute.Key == "BuildNumber")?.Value;
        Title = "FendeDor - Build " + (buildNumber ?? "unknown");

        // Do not allow the window to exceed the usable desktop area
        var workArea = SystemParameters.WorkArea;
        MinWidth = Math.Min(MinWidth, workArea.Width);
        MinHeight = Math.Min(MinHeight, workArea.Height);
        Width = Math.Min(Width, workArea.Width);
        Height = Math.Min(Height, workArea.Height);

        this.viewModel = viewModel;
        DataContext = viewModel;
        // Shows lines logged before the window existed; later lines arrive through LogLineAdded.
        LogTextBox.Text = viewModel.getLogText();
        viewModel.LogLineAdded += onLogLineAdded;
        Loaded += onLoaded;
    }

    private async void onLoaded(object sender, RoutedEventArgs e)
    {
        await viewModel.loadPackagesAsync();
    }

    private void onInfResultsLoaded(object sender, RoutedEventArgs e)
    {
        // Reaches into the DataGrid template's scroll viewer; returns quietly if the template
        // parts are not found.
        if (sender is not DataGrid grid || grid.Template.FindName("DG_ScrollViewer", grid) is not ScrollViewer scrollViewer)
            return;

        scrollViewer.ApplyTemplate();
        if (scrollViewer.Template.FindName("PART_VerticalScrollBar", scrollViewer) is not ScrollBar scrollBar)
            return;

        // Spanning two rows places the vertical scroll bar beside the column header as well.
        Grid.SetRow(scrollBar, 0);
        Grid.SetRowSpan(scrollBar, 2);
    }

    private void onInfSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes are not part of the command's own inputs, so enablement is refreshed
        // by hand.
        if (DataContext is MainViewModel vm)
            vm.InstallSelectedInfsCommand.refresh();
    }

    private void onInfPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!viewModel.Registering)
            return;

        // Scroll bars stay usable while registering; all other clicks in the grid are swallowed.
        DependencyObject parent = e.OriginalSource as DependencyObject;
        while (parent != null && parent != InfResultsGrid)
        {
            if (parent is ScrollBar) return;
            // Walks visual parents where possible and logical parents for non-visual elements,
            // stopping at the grid itself.
            parent = parent is Visual ? VisualTreeHelper.GetParent(parent) : LogicalTreeHelper.GetParent(parent);
        }
        e.Handled = true;
    }

    private void onInfPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Tab is let through so keyboard focus can still leave the grid.
        if (viewModel.Registering && e.Key != Key.Tab)
            e.Handled = true;
    }

    private void onDeviceSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.UpdateDevicesCommand.refresh();
    }

    private void onClearHardwareIdSearch(object sender, RoutedEventArgs e)
    {
        if (!viewModel.CanChoosePackage)
            return;

        // Clears the filter immediately rather than through the debounced setter.
        viewModel.searchHardwareIdsImmediately(string.Empty);
        HardwareIdSearchBox.Focus();
        e.Handled = true;
    }

    private void onDeviceHardwareIdSearch(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem || menuItem.DataContext is not string hardwareId || !viewModel.CanChoosePackage)
            return;

        // Goes through the debounced setter, then selects the text so the user can type over it.
        viewModel.HardwareIdSearch = hardwareId;
        HardwareIdSearchBox.Focus();
        HardwareIdSearchBox.SelectAll();
        e.Handled = true;
    }

    private void onDeviceClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGridRow { DataContext: DeviceUpdateRow row } || !viewModel.CanChoosePackage)
            return;

        // Filters INFs by all IDs of the clicked device; e.g. "PCI\A", " pci\a ", "PCI\B" give
        // "PCI\A; PCI\B".
        var ids = row.HardwareIds.Concat(row.CompatibleIds).Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (ids.Length != 0)
            viewModel.searchHardwareIdsImmediately(string.Join("; ", ids));
    }

    private void onDeviceIdMenuOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu || menu.PlacementTarget is not DataGridRow { DataContext: DeviceUpdateRow row } || menu.Items[0] is not MenuItem search)
            return;

        // The submenu is rebuilt on each opening, with hardware IDs first and compatible IDs after
        // a separator.
        search.Items.Clear();
        var ids = row.HardwareIds.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var compatibleIds = row.CompatibleIds.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        foreach (var id in ids) addSearch(id, search);
        if (ids.Length != 0 && compatibleIds.Length != 0) search.Items.Add(new Separator());
        foreach (var id in compatibleIds) addSearch(id, search);
        search.IsEnabled = search.Items.Count != 0 && viewModel.CanChoosePackage;
    }

    private void onLogLineAdded(string line)
    {
        // The lock guards the queue and the scheduled flag; only the call that sets
        // logDrainScheduled posts a drain, so a burst shares one dispatcher callback.
        lock (pendingLogLock)
        {
            if (closed || Dispatcher.HasShutdownStarted) return;
            pendingLogLines.Enqueue(line);
            if (logDrainScheduled) return;
            logDrainScheduled = true;
        }

        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(drainLogLines));
    }

    private void drainLogLines()
    {
        var batch = new StringBuilder();
        lock (pendingLogLock)
        {
            if (closed)
            {
                pendingLogLines.Clear();
                logDrainScheduled = false;
                return;
            }
            // Takes at most 200 lines per pass; the size check runs before each append, so a batch
            // may pass 65,536 characters by one line.
            for (var count = 0; pendingLogLines.Count > 0 && count < 200 && batch.Length < 65536; count++)
                batch.AppendLine(pendingLogLines.Dequeue());
        }

        if (batch.Length != 0)
            appendLogText(batch.ToString());

        lock (pendingLogLock)
        {
            if (closed || pendingLogLines.Count == 0)
            {
                logDrainScheduled = false;
                return;
            }
        }
        // Remaining lines go to a new Background callback so input stays responsive between
        // batches.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(drainLogLines));
    }

    private void appendLogText(string text)
    {
        if (closed)
            return;

        // The view counts as scrolled to the bottom within one pixel, and only then follows new
        // text.
        var wasAtBottom = LogTextBox.ExtentHeight - LogTextBox.ViewportHeight - LogTextBox.VerticalOffset <= 1;
        var selectionStart = LogTextBox.SelectionStart;
        var selectionLength = LogTextBox.SelectionLength;
        var verticalOffset = LogTextBox.VerticalOffset;
        var horizontalOffset = LogTextBox.HorizontalOffset;

        LogTextBox.AppendText(text);
        // Restores the user's selection, which appending can move.
        LogTextBox.Select(selectionStart, selectionLength);
        LogTextBox.UpdateLayout();
        if (wasAtBottom)
            LogTextBox.ScrollToEnd();
        else
            LogTextBox.ScrollToVerticalOffset(verticalOffset);
        LogTextBox.ScrollToHorizontalOffset(horizontalOffset);
    }

    /// <summary>
    /// The first close attempt during a download, extraction, registering or a device update is
    /// cancelled and starts one stop. Further attempts while it runs are also cancelled but start
    /// no second stop. Once stopped, closeAfterStop lets the next Close pass straight through.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        if (!closeAfterStop && (viewModel.Downloading || viewModel.Extracting || viewModel.Registering || viewModel.DeviceBusy))
        {
            // Keep the window open until the running work has stopped
            e.Cancel = true;
            // Handlers of the Closing event still run, seeing the cancelled arguments.
            base.OnClosing(e);

            if (!waitingForStop)
            {
                waitingForStop = true;
                await viewModel.stopAsync();
                closeAfterStop = true;
                // Close is posted through the dispatcher, so it runs again outside this handler
                // with closeAfterStop set.
                await Dispatcher.InvokeAsync(Close);
            }
            return;
        }

        // Reached only for a close that proceeds, so the view model is disposed exactly when the
        // window really closes.
        viewModel.Dispose();
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        lock (pendingLogLock)
        {
            // Set under the lock so a concurrent onLogLineAdded or drain sees it and queues
            // nothing more.
            closed = true;
            pendingLogLines.Clear();
        }
        viewModel.LogLineAdded -= onLogLineAdded;
        base.OnClosed(e);
    }

    private void addSearch(string id, MenuItem search)
    {
        // A TextBlock header shows the ID literally, where a plain string header would turn an
        // underscore into an access key; DataContext holds the ID for onDeviceHardwareIdSearch.
        var item = new MenuItem { Header = new TextBlock { Text = id }, DataContext = id };
        item.Click += onDeviceHardwareIdSearch;
        search.Items.Add(item);
    }
}
