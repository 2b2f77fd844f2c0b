using System.Globalization;
using PrivaVex.Core.Diagnostics;
using PrivaVex.Core.Mvvm;
using PrivaVex.Thermal.Models;
using PrivaVex.Thermal.Services;

namespace PrivaVex.Thermal.ViewModels;

/// <summary>
/// View model of the unexpected-shutdown investigation window: runs one scan of the event
/// history and minidumps and exposes its report.
/// </summary>
public sealed class ShutdownInvestigationViewModel : ViewModelBase
{
    private readonly IShutdownAnalyzerService _analyzer;
    private ShutdownInvestigationReport? _report;
    private bool _isScanning;
    private string _statusText = string.Empty;

    /// <summary>
    /// Creates the view model over <paramref name="analyzer"/> (null uses
    /// <see cref="ShutdownAnalyzerService"/>); <paramref name="close"/> closes the window.
    /// </summary>
    public ShutdownInvestigationViewModel(IShutdownAnalyzerService? analyzer, Action close)
    {
        ArgumentNullException.ThrowIfNull(close);
        _analyzer = analyzer ?? new ShutdownAnalyzerService();
        CloseCommand = new RelayCommand(close);
    }

    /// <summary>Closes the window.</summary>
    public RelayCommand CloseCommand { get; }

    /// <summary>The report of the last scan, or null before it completes.</summary>
    public ShutdownInvestigationReport? Report
    {
        get => _report;
        private set
        {
            if (SetProperty(ref _report, value))
            {
                OnPropertyChanged(nameof(HasReport));
            }
        }
    }

    /// <summary>True once a report is there.</summary>
    public bool HasReport => _report is not null;

    /// <summary>True while a scan runs.</summary>
    public bool IsScanning
    {
        get => _isScanning;
        private set => SetProperty(ref _isScanning, value);
    }

    /// <summary>What the scan is doing or how it ended.</summary>
    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// Scans the event history; a scan already running is not started again. Failures end up in
    /// <see cref="StatusText"/>, so the task never faults.
    /// </summary>
    public async Task ScanAsync()
    {
        if (IsScanning)
        {
            return;
        }

        IsScanning = true;
        StatusText = "Reading the System event log and minidumps…";
        try
        {
            var report = await _analyzer.AnalyzeAsync().ConfigureAwait(true);
            Report = report;
            StatusText = "Scanned the last " + report.DaysScanned.ToString(CultureInfo.InvariantCulture) + " days at "
                         + report.ScanTimestamp.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + ".";
        }
        catch (Exception exception)
        {
            StatusText = ErrorHandler.Handle("Monitor", exception, "The shutdown history could not be read.").Message;
        }
        finally
        {
            IsScanning = false;
        }
    }
}
