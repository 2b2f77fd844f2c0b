using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PrivaVex.Core.Configuration;
using PrivaVex.Core.Diagnostics;
using PrivaVex.Thermal.Models;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// Owns the live-monitoring poll loop: polls every provider on an interval, evaluates each reading against the temperature thresholds, keeps the latest
/// snapshot, and raises <see cref="Updated"/>. Only one poll runs at a time.
/// </summary>
public sealed class SensorHub : IDisposable
{
    private readonly IReadOnlyList<ISensorProvider> _providers;
    private readonly TemperatureAlertOptions _alert;
    /// <summary>
    /// Names of providers whose failure was already reported. It is never cleared, so each provider
    /// name reaches ErrorHandler at most once per hub.
    /// </summary>
    private readonly HashSet<string> _reportedProviderFailures = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    private TimeSpan _interval;
    private Timer? _timer;
    private int _polling;
    private bool _running;
    private bool _disposed;

    /// <summary>The last completed poll — every reading, alerting or not.</summary>
    public IReadOnlyList<SensorReading> Latest { get; private set; } = System.Array.Empty<SensorReading>();

    /// <summary>The readings that are currently in alert: available and at warning or critical.</summary>
    public IReadOnlyList<SensorReading> Alerts { get; private set; } = System.Array.Empty<SensorReading>();

    /// <summary>
    /// Creates a hub over <paramref name="providers"/>, polling at the <see cref="TemperatureOptions.PollIntervalMs"/> interval of <paramref name="temperature"/>
    /// and evaluating with its <see cref="TemperatureOptions.Alert"/> thresholds.
    /// </summary>
    public SensorHub(IReadOnlyList<ISensorProvider> providers, TemperatureOptions temperature)
    {
        ArgumentNullException.ThrowIfNull(temperature);
        _providers = providers ?? throw new ArgumentNullException(nameof(providers));
        _alert = temperature.Alert;
        _interval = TimeSpan.FromMilliseconds(temperature.PollIntervalMs);
    }

    /// <summary>
    /// Creates a hub over <paramref name="providers"/> with explicit evaluation thresholds and poll interval.
    /// </summary>
    /// <param name="providers">The sensor providers to poll each tick; must not be null.</param>
    /// <param name="alert">The temperature alert thresholds used to evaluate each reading; must not be null.</param>
    /// <param name="interval">The strictly positive poll interval.</param>
    /// <exception cref="ArgumentNullException"><paramref name="providers"/> or <paramref name="alert"/> is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="interval"/> is not positive.</exception>
    public SensorHub(IReadOnlyList<ISensorProvider> providers, TemperatureAlertOptions alert, TimeSpan interval)
    {
        _providers = providers ?? throw new ArgumentNullException(nameof(providers));
        _alert = alert ?? throw new ArgumentNullException(nameof(alert));
        if (interval <= TimeSpan.Zero)
        {
            throw new System.ArgumentOutOfRangeException(nameof(interval), "The poll interval must be positive.");
        }
        _interval = interval;
    }

    /// <summary>
    /// Raised on the polling thread after every completed poll — including a poll a provider failed. A WPF subscriber must marshal to the UI.
    /// </summary>
    public event EventHandler<SensorHubSnapshot>? Updated;

    /// <summary>The interval between polls; <see cref="SetInterval"/> changes it.</summary>
    public TimeSpan Interval => _interval;

    /// <summary>
    /// Changes the poll interval. An active schedule is re-armed immediately.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="interval"/> is not positive.</exception>
    public void SetInterval(TimeSpan interval)
    {
        if (interval <= TimeSpan.Zero)
        {
            throw new System.ArgumentOutOfRangeException(nameof(interval), "The poll interval must be positive.");
        }
        lock (_gate)
        {
            _interval = interval;
            if (_running)
            {
                // Change re-arms due time and period together, so the next poll comes one full new
                // interval from now, not from the last tick.
                _timer?.Change(_interval, _interval);
            }
        }
    }

    /// <summary>True while the schedule is running.</summary>
    public bool IsRunning
    {
        get { lock (_gate) { return _running; } }
    }

    /// <summary>Starts the poll schedule: an immediate poll, then one every interval.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            // The timer is created disarmed and kept across Stop/Start, so only Change decides
            // when it fires.
            _timer ??= new Timer(OnTimerTick, null, Timeout.Infinite, Timeout.Infinite);
            // A due time of zero gives an immediate first poll on a pool thread. Calling Start
            // while already running restarts the schedule with another immediate poll.
            _timer.Change(TimeSpan.Zero, _interval);
            _running = true;
        }
    }

    /// <summary>
    /// Stops the schedule. A poll already running completes; nothing new starts until <see cref="Start"/> is called again.
    /// </summary>
    public void Stop()
    {
        lock (_gate)
        {
            // The timer is disarmed, not disposed, so Start can reuse it. A tick already
            // dispatched may still complete its poll.
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
            _running = false;
        }
    }

    /// <summary>
    /// Polls every provider once and returns the evaluated readings, updating <see cref="Latest"/> and <see cref="Alerts"/> and raising
    /// <see cref="Updated"/> — unless the hub is disposed or a poll is already running, in which case <see cref="Latest"/> is returned and nothing else happens.
    /// </summary>
    public async Task<IReadOnlyList<SensorReading>> PollOnceAsync(CancellationToken ct = default)
    {
        // The compare-exchange makes overlapping calls skip instead of queue. A poll that outlasts
        // the interval swallows the ticks that fall inside it, and those calls get the previous
        // Latest.
        if (_disposed || Interlocked.CompareExchange(ref _polling, 1, 0) != 0)
        {
            return Latest;
        }
        try
        {
            List<SensorReading> readings = new();
            SectionError? error = null;
            foreach (var provider in _providers)
            {
                // Cancellation is checked between providers. It propagates to the caller, Latest
                // keeps the previous poll, and no Updated is raised.
                ct.ThrowIfCancellationRequested();
                try
                {
                    foreach (var reading in await provider.ReadAsync(ct).ConfigureAwait(false))
                    {
                        // Only the hub-wide thresholds are applied here; per-sensor overrides are
                        // not consulted.
                        readings.Add(ThresholdEvaluator.Evaluate(reading, _alert));
                    }
                    // Only the first error of a poll reaches the snapshot; errors from later
                    // providers in the same poll are not carried.
                    if (provider is ISectionErrorSource source && source.LastError is { HasError: true } providerError && error is null)
                    {
                        error = providerError;
                    }
                }
                catch (OperationCanceledException)
                {
                    // This is rethrown before the general catch so a cancellation is not turned
                    // into a placeholder reading.
                    throw;
                }
                catch (Exception ex)
                {
                    // Add returns false for a provider that already failed, so repeat failures
                    // only add the placeholder and leave error null unless another provider
                    // reports one.
                    if (_reportedProviderFailures.Add(provider.Name) && error is null)
                    {
                        error = ErrorHandler.Handle("Monitor", ex, "A sensor provider failed; its readings are unavailable.");
                    }
                    // The placeholder keeps a failed provider visible in the list. Its Source and
                    // Label are both the provider name, giving the key "Name|Name".
                    readings.Add(new SensorReading
                    {
                        Source = provider.Name,
                        Label = provider.Name,
                        Timestamp = System.DateTime.Now,
                        UnavailableReason = "The sensor provider did not return a reading.",
                    });
                }
            }
            List<SensorReading> alerts = new();
            foreach (var reading in readings)
            {
                if (reading.IsAvailable
                    && (reading.Status is SensorStatus.Warning or SensorStatus.Critical))
                {
                    alerts.Add(reading);
                }
            }
            // Both lists are assigned before Updated fires, so a handler reading Latest and Alerts
            // sees this poll's values.
            Latest = readings;
            Alerts = alerts;
            // A handler exception propagates out of PollOnceAsync; on the timer path, OnTimerTick
            // swallows it.
            Updated?.Invoke(this, new SensorHubSnapshot(readings, alerts, System.DateTime.Now, error));
            return readings;
        }
        finally
        {
            // The flag is released even after cancellation or a handler exception; otherwise every
            // later poll would be skipped.
            Interlocked.Exchange(ref _polling, 0);
        }
    }

    /// <summary>
    /// async void is the only shape the timer callback accepts, and the catch below keeps an
    /// exception from escaping onto the thread pool.
    /// </summary>
    private async void OnTimerTick(object? state)
    {
        try
        {
            await PollOnceAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // PollOnceAsync catches provider failures itself; this only keeps a fault out of the timer thread.
        }
    }

    /// <summary>
    /// Stops the schedule and disposes every provider that is <see cref="IDisposable"/>. Once disposed the hub never polls again.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _running = false;
            // Disposing the timer stops future ticks. Providers are disposed after the lock is
            // released, so a slow provider close does not hold the gate.
            _timer?.Dispose();
            _timer = null;
        }
        foreach (var provider in _providers)
        {
            if (provider is IDisposable disposable)
            {
                try
                {
                    disposable.Dispose();
                }
                catch (Exception)
                {
                    // one provider failing to close must not stop the others closing
                }
            }
        }
    }
}
