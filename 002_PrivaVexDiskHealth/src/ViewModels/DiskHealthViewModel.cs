using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using PrivaVex.Core.Diagnostics;
using PrivaVex.Core.Mvvm;
using PrivaVex.DiskHealth.Models;
using PrivaVex.DiskHealth.Services;

namespace PrivaVex.DiskHealth.ViewModels
{
    /// <summary>
    /// Presents the Disk Health overview: every physical disk with its SMART
    /// health verdict, plus temperature, rotation and estimated lifespan.
    /// Polling runs on a dispatcher timer.
    /// </summary>
    public sealed class DiskHealthViewModel : ViewModelBase, IActivatable, IDisposable
    {
        /// <summary>Interval between automatic disk health reads.</summary>
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(30);

        private readonly SmartService _smartService;
        private readonly DispatcherTimer _timer;
        private readonly object _gate = new();

        private string _statusText = "Select Refresh to read disk health.";
        private CancellationTokenSource? _cts;
        private DiskInfo? _selectedDisk;
        private SectionError? _lastError;
        private bool _isBusy;
        private bool _isLoading;
        private bool _hasLoadedData;
        private bool _disposed;
        private DateTime? _lastUpdated;

        /// <summary>Every physical disk reported by the SMART reader.</summary>
        public ObservableCollection<DiskInfo> Disks { get; } = new();

        /// <summary>Creates the view model with its own SMART reader.</summary>
        public DiskHealthViewModel()
            : this(new SmartService())
        {
        }

        /// <summary>
        /// Creates the view model with a caller-supplied reader.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="smartService"/> is <c>null</c>.</exception>
        public DiskHealthViewModel(SmartService smartService)
        {
            _smartService = smartService ?? throw new ArgumentNullException(nameof(smartService));

            RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsBusy);
            DismissErrorCommand = new RelayCommand(DismissError);
            CopyReportCommand = new RelayCommand(CopyReport, () => HasSelection);
            ExportCsvCommand = new RelayCommand(ExportCsv, () => HasSelection);

            // Created stopped; polling begins only in Activate.
            _timer = new DispatcherTimer { Interval = RefreshInterval };
            _timer.Tick += OnTimerTick;
        }

        /// <summary>Heading shown above the Disk Health view.</summary>
        public string Title => "Disk Health";

        /// <summary>Short description shown under the heading.</summary>
        public string Subtitle =>
            "SMART health, temperature, rotation and estimated lifespan for every physical disk.";

        /// <summary>Re-reads disk health.</summary>
        public AsyncRelayCommand RefreshCommand { get; }

        /// <summary>Clears the current recoverable error notice.</summary>
        public RelayCommand DismissErrorCommand { get; }

        /// <summary>Copies the selected disk's report to the clipboard.</summary>
        public RelayCommand CopyReportCommand { get; }

        /// <summary>Writes the selected disk's attribute table to a CSV file.</summary>
        public RelayCommand ExportCsvCommand { get; }

        /// <summary>Gets whether a refresh is in progress.</summary>
        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (SetProperty(ref _isBusy, value))
                {
                    // The Refresh command is disabled while a refresh runs, but a timer tick can
                    // still start one.
                    RefreshCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>Gets whether the first read of disk data is in progress.</summary>
        public bool IsLoading
        {
            get => _isLoading;
            private set => SetProperty(ref _isLoading, value);
        }

        /// <summary>Gets whether disk data has been read at least once.</summary>
        public bool HasLoadedData
        {
            get => _hasLoadedData;
            private set => SetProperty(ref _hasLoadedData, value);
        }

        /// <summary>Gets the text shown while disk data is being read.</summary>
        public string LoadingText => "Reading disk health…";

        /// <summary>Gets the last status or recoverable diagnostic message shown in the footer.</summary>
        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        /// <summary>Gets or sets the disk whose detail panel is shown.</summary>
        public DiskInfo? SelectedDisk
        {
            get => _selectedDisk;
            set
            {
                if (SetProperty(ref _selectedDisk, value))
                {
                    // HasSelection and both selection commands depend on SelectedDisk and are not
                    // re-evaluated without these calls.
                    OnPropertyChanged(nameof(HasSelection));
                    CopyReportCommand.RaiseCanExecuteChanged();
                    ExportCsvCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>Gets whether any disk was reported.</summary>
        public bool HasDisks => Disks.Count > 0;

        /// <summary>Gets whether a disk is selected.</summary>
        public bool HasSelection => SelectedDisk is not null;

        /// <summary>Gets the time the last data refresh completed, for display.</summary>
        public string LastUpdatedText => _lastUpdated is { } updated
            ? "Updated " + updated.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
            : string.Empty;

        /// <summary>Gets whether the 30-second polling timer is running.</summary>
        public bool IsAutoRefreshEnabled => _timer.IsEnabled;

        /// <summary>Gets the status line describing the polling behavior.</summary>
        public string AutoRefreshText =>
            IsAutoRefreshEnabled ? "Auto-refresh every 30 s" : "Auto-refresh paused";

        /// <summary>Gets the most recent recoverable section error, if any.</summary>
        public SectionError? LastError
        {
            get => _lastError;
            private set
            {
                if (SetProperty(ref _lastError, value))
                {
                    // The derived error properties read _lastError directly, so each needs its own
                    // notification.
                    OnPropertyChanged(nameof(HasLastError));
                    OnPropertyChanged(nameof(LastErrorTitle));
                    OnPropertyChanged(nameof(LastErrorMessage));
                    OnPropertyChanged(nameof(LastErrorDetail));
                    OnPropertyChanged(nameof(HasLastErrorDetail));
                }
            }
        }

        /// <summary>Gets whether the section currently has an actionable error to show.</summary>
        public bool HasLastError => _lastError?.HasError == true;

        /// <summary>Gets the current error title.</summary>
        public string LastErrorTitle => _lastError?.Title ?? string.Empty;

        /// <summary>Gets the current error summary.</summary>
        public string LastErrorMessage => _lastError?.Message ?? string.Empty;

        /// <summary>Gets the current error technical detail.</summary>
        public string LastErrorDetail => _lastError?.Detail ?? string.Empty;

        /// <summary>Gets whether technical detail is present for the current error.</summary>
        public bool HasLastErrorDetail => !string.IsNullOrWhiteSpace(_lastError?.Detail);

        /// <summary>
        /// Starts polling and reads current data. Safe to call again after a
        /// <see cref="Deactivate"/>.
        /// </summary>
        public void Activate()
        {
            // A disposed view model never restarts polling; the timer's Tick handler is already
            // detached.
            if (_disposed)
            {
                return;
            }

            _timer.Start();
            OnPropertyChanged(nameof(IsAutoRefreshEnabled));
            OnPropertyChanged(nameof(AutoRefreshText));
            // Reads immediately rather than waiting 30 seconds for the first tick. Each call
            // cancels any refresh still running.
            _ = RefreshAsync();
        }

        /// <summary>Stops the polling timer; any in-flight refresh is left to finish.</summary>
        public void Deactivate()
        {
            // Leaves _cts alone, so an in-flight refresh still applies its result.
            _timer.Stop();
            OnPropertyChanged(nameof(IsAutoRefreshEnabled));
            OnPropertyChanged(nameof(AutoRefreshText));
        }

        /// <summary>Cancels any in-flight refresh and stops the timer; safe to call more than once.</summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _timer.Stop();
            _timer.Tick -= OnTimerTick;

            // Takes the same lock as ReplaceCancellationSource and CurrentCancellationSource.
            // Leaving _cts null makes any in-flight refresh skip resetting its busy flags.
            lock (_gate)
            {
                _cts?.Cancel();
                _cts?.Dispose();
                _cts = null;
            }
        }

        private void DismissError()
        {
            LastError = null;
        }

        private void CopyReport()
        {
            DiskInfo? disk = SelectedDisk;
            if (disk is null)
            {
                return;
            }

            try
            {
                // Clipboard access can fail when another process holds the clipboard; the failure
                // is shown rather than thrown.
                Clipboard.SetText(SmartReportFormatter.FormatReport(disk), TextDataFormat.UnicodeText);
                LastError = null;
                StatusText = "Report for " + disk.DisplayName + " copied to the clipboard.";
            }
            catch (Exception ex)
            {
                LastError = ErrorHandler.Handle(
                    "DiskHealth",
                    ex,
                    "The disk report could not be copied.");
                StatusText = LastErrorMessage;
            }
        }

        private void ExportCsv()
        {
            DiskInfo? disk = SelectedDisk;
            if (disk is null)
            {
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Export SMART attributes",
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                DefaultExt = ".csv",
                FileName = SmartReportFormatter.SuggestedFileName(disk),
            };

            // A cancelled dialog leaves status and error unchanged.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                SmartReportFormatter.WriteAttributeCsv(dialog.FileName, disk);
                LastError = null;
                // Counts the selected disk's attribute rows, e.g. "Exported 22 attribute row(s) to
                // …".
                StatusText = "Exported " + disk.Attributes.Count.ToString(CultureInfo.InvariantCulture)
                    + " attribute row(s) to " + dialog.FileName + ".";
            }
            catch (Exception ex)
            {
                LastError = ErrorHandler.Handle(
                    "DiskHealth",
                    ex,
                    "The SMART attributes could not be exported.");
                StatusText = LastErrorMessage;
            }
        }

        private void OnTimerTick(object? sender, EventArgs e)
        {
            // Fire-and-forget: RefreshAsync catches read failures and reports them through
            // LastError.
            _ = RefreshAsync();
        }

        private async Task RefreshAsync()
        {
            if (_disposed)
            {
                return;
            }

            // Cancels and disposes the previous refresh's source, so only the latest refresh
            // applies its results. A timer tick during a manual refresh supersedes it.
            CancellationTokenSource cts = ReplaceCancellationSource();
            IsBusy = true;
            // The loading overlay shows only until the first refresh completes, successfully or
            // not; later refreshes only set IsBusy.
            if (!HasLoadedData)
            {
                IsLoading = true;
            }

            StatusText = "Reading disk health…";
            // Each refresh clears the previous error; a failure below sets a new one.
            LastError = null;

            try
            {
                // Resumes on the dispatcher thread, which the collection and bound properties
                // below require.
                IReadOnlyList<DiskInfo> disks = await _smartService.GetDisksAsync(cts.Token).ConfigureAwait(true);
                // A superseded or disposed refresh drops its result even if the read finished
                // without throwing. Status and busy flags are left to the current refresh.
                if (cts.IsCancellationRequested || _disposed)
                {
                    return;
                }

                // Re-select by device path so a manual selection survives the
                // rebuild of the underlying collection.
                string? previousPath = SelectedDisk?.DevicePath;

                Disks.Clear();
                foreach (DiskInfo disk in disks)
                {
                    Disks.Add(disk);
                }

                // Falls back to the first disk when the previous one is gone or nothing was
                // selected, and to null when no disk was read.
                SelectedDisk = FindByDevicePath(previousPath) ?? (Disks.Count > 0 ? Disks[0] : null);
                // HasDisks is computed from Disks, so it needs an explicit notification after the
                // rebuild.
                OnPropertyChanged(nameof(HasDisks));
                // Local time, shown as e.g. "Updated 14:05:09". LastUpdatedText stays empty until
                // the first successful read.
                _lastUpdated = DateTime.Now;
                OnPropertyChanged(nameof(LastUpdatedText));
                StatusText = disks.Count == 0
                    ? "No physical disks were detected."
                    : disks.Count.ToString(CultureInfo.InvariantCulture) + " disk(s) read.";
            }
            catch (OperationCanceledException)
            {
                // A newer refresh replaced this one; leave status as-is.
            }
            catch (Exception ex)
            {
                LastError = ErrorHandler.Handle(
                    "DiskHealth",
                    ex,
                    "Disk health could not be read.");
                StatusText = LastErrorMessage;
            }
            finally
            {
                // Only the refresh whose source is still current clears the busy flags; otherwise
                // an older, replaced refresh finishing late would mark a newer one idle. After
                // Dispose the source is null, so the flags stay set.
                if (ReferenceEquals(CurrentCancellationSource(), cts))
                {
                    IsBusy = false;
                    IsLoading = false;
                    HasLoadedData = true;
                }
            }
        }

        private DiskInfo? FindByDevicePath(string? devicePath)
        {
            // A null or empty path means nothing was selected before, so the caller's fallback
            // applies.
            if (string.IsNullOrEmpty(devicePath))
            {
                return null;
            }

            foreach (DiskInfo disk in Disks)
            {
                // Paths match case-insensitively, and the first match wins if two disks share a
                // path.
                if (string.Equals(disk.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase))
                {
                    return disk;
                }
            }

            return null;
        }

        private CancellationTokenSource ReplaceCancellationSource()
        {
            lock (_gate)
            {
                _cts?.Cancel();
                _cts?.Dispose();
                _cts = new CancellationTokenSource();
                return _cts;
            }
        }

        private CancellationTokenSource? CurrentCancellationSource()
        {
            lock (_gate)
            {
                return _cts;
            }
        }
    }
}
