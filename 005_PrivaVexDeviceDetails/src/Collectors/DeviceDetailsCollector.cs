using System.Threading;
using System.Threading.Tasks;
using PrivaVex.Core.Configuration;
using PrivaVex.Core.Diagnostics;
using PrivaVex.Core.Smbios;
using PrivaVex.DeviceDetails.Analysis;
using PrivaVex.DeviceDetails.Models;
using PrivaVex.DiskHealth.Services;
using PrivaVex.Thermal.Services;
using PrivaVex.Thermal.Models;

namespace PrivaVex.DeviceDetails.Collectors;

/// <summary>
/// Runs every hardware collector in turn and combines their results into one snapshot.
/// The thermal sensors and the per-drive health catalog are read first; the
/// identity/CPU/GPU/RAM reads then reuse their output. Every failure is captured per
/// section and never raised - a broken sensor yields a <c>Muted</c> row, never a stack
/// trace.
/// </summary>
public sealed class DeviceDetailsCollector
{
    /// <summary>
    /// How long the snapshot pauses between draining the provider's warm-up sample and the
    /// second poll that computes processor utilization. The native counters need two
    /// readings with time between them to produce a meaningful percentage.
    /// </summary>
    private const int UtilizationSampleDelayMilliseconds = 250;

    private readonly SmartService _smartService;
    private readonly UpgradeAnalysisOptions? _options;

    /// <summary>Creates a collector with its own SMART service and the persisted analysis thresholds.</summary>
    public DeviceDetailsCollector()
        : this(new SmartService())
    {
    }

    /// <summary>Creates a collector that shares a SMART service instance, for callers that already run one.</summary>
    /// <param name="smartService">The SMART service that builds the drive health catalog.</param>
    /// <param name="options">
    /// The analysis thresholds, captured once per snapshot so a settings change takes effect
    /// on the next collection. <c>null</c> (the default) loads them from the persisted
    /// configuration when the snapshot is built.
    /// </param>
    public DeviceDetailsCollector(SmartService smartService, UpgradeAnalysisOptions? options = null)
    {
        _smartService = smartService ?? throw new ArgumentNullException(nameof(smartService));
        _options = options;
    }

    /// <summary>Reads a fresh snapshot of every device on a background thread.</summary>
    /// <param name="ct">Cancels the collection.</param>
    public Task<DeviceDetailsSnapshot> CollectAsync(CancellationToken ct = default)
    {
        // The collectors block on synchronous waits, so the whole pass runs on a pool thread. A
        // token that is already cancelled leaves the task cancelled without running CollectCore.
        return Task.Run(() => CollectCore(ct), ct);
    }

    private DeviceDetailsSnapshot CollectCore(CancellationToken ct)
    {
        var errors = new List<SectionError>();

        // Logs through ErrorHandler, records the error, and returns it so callers can reuse its
        // Message as the text of their muted row.
        SectionError Capture(string userMessage, Exception exception)
        {
            var error = ErrorHandler.Handle("DeviceDetails", exception, userMessage);
            errors.Add(error);
            return error;
        }

        // Local time is captured once and shared by every section and every unavailable row, so
        // the whole snapshot carries one timestamp.
        var collectedAt = DateTime.Now;

        // Each collector returns empty data rather than throwing, but the defensive capture
        // here keeps one unforeseen failure from sinking the whole snapshot. An explicit
        // cancellation request, however, is re-raised so a cancelled collection stays
        // cancelled instead of coming back looking like a dataless success.
        var smbios = TryFetchSmbios(Capture);
        var wmi = TryLoadWmi(Capture);
        var (sensors, cpuUtilization) = TryReadThermalSensors(ct, Capture);
        // Cancellation is checked after each blocking phase so a request that arrives between
        // phases stops the collection before the next hardware reads.
        ct.ThrowIfCancellationRequested();

        IReadOnlyList<StorageDriveInfo> drives = CollectDrives(ct, collectedAt, Capture);
        ct.ThrowIfCancellationRequested();

        DeviceIdentityInfo identity = CollectIdentity(wmi, smbios, collectedAt, Capture);
        CpuInfo cpu = CollectCpu(wmi, smbios, cpuUtilization, collectedAt, Capture);
        IReadOnlyList<GpuInfo> gpus = CollectGpus(wmi, sensors, collectedAt, Capture);
        RamInfo ram = CollectRam(wmi, smbios, collectedAt, Capture);
        // Order matters: slots need the drive list and RAM, the GPUs need the sensor readings, and
        // the CPU needs the sampled utilization, so each of those is read before the collector
        // that consumes it.
        ExpansionSlotInfo slots = CollectSlots(smbios, drives, ram, collectedAt, Capture);

        var draft = new DeviceDetailsSnapshot
        {
            Identity = identity,
            Cpu = cpu,
            Gpus = gpus,
            Ram = ram,
            Drives = drives,
            Slots = slots,
            CollectedAt = collectedAt,
        };

        IReadOnlyList<UpgradeCandidate> candidates;
        try
        {
            // ResolveOptions may itself record an error before the analysis runs.
            candidates = UpgradeAnalyzer.Analyze(draft, ResolveOptions(Capture));
        }
        catch (Exception exception)
        {
            // Analysis is pure and should not throw; this only guards an unforeseen defect.
            candidates = [UpgradeCandidate.Muted(Capture("The upgrade analysis could not be completed.", exception).Message)];
        }

        // The analysis ran against the draft, which has no candidates yet. The final snapshot
        // copies the draft's sections and adds the candidates and the error.
        return new DeviceDetailsSnapshot
        {
            Identity = draft.Identity,
            Cpu = draft.Cpu,
            Gpus = draft.Gpus,
            Ram = draft.Ram,
            Drives = draft.Drives,
            Slots = draft.Slots,
            Candidates = candidates,
            CollectedAt = collectedAt,
            Error = errors.Count > 0 ? errors[0] : null,
        };
    }

    private static SmbiosInfo? TryFetchSmbios(Func<string, Exception, SectionError> capture)
    {
        try
        {
            // A false return yields null without an error row; only an exception is recorded.
            return SmbiosParser.TryFetch(out SmbiosInfo? info) ? info : null;
        }
        catch (Exception exception)
        {
            capture("The firmware (SMBIOS) table could not be read.", exception);
            return null;
        }
    }

    private static WmiSnapshot TryLoadWmi(Func<string, Exception, SectionError> capture)
    {
        try
        {
            return WmiSnapshot.Load();
        }
        catch (Exception exception)
        {
            capture("The Windows Management Instrumentation data could not be read.", exception);
            // An empty snapshot keeps the downstream collectors supplied with an object instead of
            // null.
            return new WmiSnapshot();
        }
    }

    /// <summary>
    /// Polls a native thermal provider and returns the per-GPU readings plus the processor
    /// utilization. The provider's first poll after construction only drains a stale counter
    /// warm-up sample, so its telemetry is invalid by design; the collector waits briefly
    /// and polls a second time before reading.
    /// </summary>
    private static (IReadOnlyList<GpuSensorInfo> Sensors, double? CpuUtilization) TryReadThermalSensors(
        CancellationToken ct, Func<string, Exception, SectionError> capture)
    {
        NativeProvider? provider = null;
        SensorHub? hub = null;

        try
        {
            provider = new NativeProvider();
            hub = new SensorHub([provider], new TemperatureOptions());
            // The result of this first poll is discarded as the warm-up sample.
            hub.PollOnceAsync(ct).GetAwaiter().GetResult();
            // A cancellation here throws TaskCanceledException, which is an
            // OperationCanceledException and so propagates.
            Task.Delay(UtilizationSampleDelayMilliseconds, ct).GetAwaiter().GetResult();

            IReadOnlyList<SensorReading> readings = hub.PollOnceAsync(ct).GetAwaiter().GetResult();
            var gpus = new List<GpuSensorInfo>();
            double? cpuUtilization = null;

            foreach (SensorReading reading in readings)
            {
                if (reading.Category == SensorCategory.Gpu)
                {
                    // A GPU keeps its unavailable reason only when no temperature was read.
                    gpus.Add(new GpuSensorInfo
                    {
                        Vendor = reading.Source,
                        Name = reading.Label,
                        TemperatureCelsius = reading.Celsius,
                        FanPercent = reading.FanPercent,
                        UtilizationPercent = reading.UtilizationPercent,
                        UnavailableReason = reading.Celsius.HasValue ? null : reading.UnavailableReason,
                    });
                }
                else if (reading.Category == SensorCategory.Cpu && reading.UtilizationPercent is double utilization)
                {
                    // If several CPU readings carry utilization, the last one wins.
                    cpuUtilization = utilization;
                }
            }

            return (gpus, cpuUtilization);
        }
        catch (OperationCanceledException)
        {
            // A cancelled snapshot must propagate, not masquerade as a sensor failure.
            throw;
        }
        catch (Exception exception)
        {
            // Sensor providers are hardware/driver dependent and may fail on unsupported
            // machines or with missing administrative rights.
            capture("The thermal sensor data could not be read.", exception);
            // Empty sensors and no utilization let the later collectors proceed without telemetry.
            return (Array.Empty<GpuSensorInfo>(), null);
        }
        finally
        {
            // The hub is released before the provider it polls. Either may still be null if its
            // construction threw.
            hub?.Dispose();
            provider?.Dispose();
        }
    }

    private IReadOnlyList<StorageDriveInfo> CollectDrives(
        CancellationToken ct, DateTime collectedAt, Func<string, Exception, SectionError> capture)
    {
        try
        {
            // GetResult rethrows the original exception rather than an AggregateException, so a
            // cancellation reaches the OperationCanceledException clause below.
            return new StorageCollector(_smartService).CollectAsync(ct).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            // A cancelled snapshot must propagate, not masquerade as a disk failure.
            throw;
        }
        catch (Exception exception)
        {
            string message = capture("The storage information could not be read.", exception).Message;
            // One unavailable entry replaces the whole drive list, so the section still renders a
            // row.
            return [StorageDriveInfo.Unavailable(-1, message, collectedAt)];
        }
    }

    private static DeviceIdentityInfo CollectIdentity(
        WmiSnapshot wmi, SmbiosInfo? smbios, DateTime collectedAt, Func<string, Exception, SectionError> capture)
    {
        try
        {
            return new IdentityCollector(wmi, smbios).Collect();
        }
        catch (Exception exception)
        {
            return DeviceIdentityInfo.Unavailable(
                capture("The device identity could not be read.", exception).Message, collectedAt);
        }
    }

    private static CpuInfo CollectCpu(
        WmiSnapshot wmi, SmbiosInfo? smbios, double? cpuUtilization, DateTime collectedAt,
        Func<string, Exception, SectionError> capture)
    {
        try
        {
            // The delegate hands back the utilization already sampled by the thermal pass instead
            // of sampling again.
            return new CpuCollector(wmi, smbios, () => cpuUtilization).Collect();
        }
        catch (Exception exception)
        {
            return CpuInfo.Unavailable(capture("The CPU information could not be read.", exception).Message, collectedAt);
        }
    }

    private static IReadOnlyList<GpuInfo> CollectGpus(
        WmiSnapshot wmi, IReadOnlyList<GpuSensorInfo> sensors, DateTime collectedAt,
        Func<string, Exception, SectionError> capture)
    {
        try
        {
            return new GpuCollector(wmi, sensors).Collect();
        }
        catch (Exception exception)
        {
            return [GpuInfo.Unavailable(capture("The GPU information could not be read.", exception).Message, collectedAt)];
        }
    }

    private static RamInfo CollectRam(
        WmiSnapshot wmi, SmbiosInfo? smbios, DateTime collectedAt, Func<string, Exception, SectionError> capture)
    {
        try
        {
            return new RamCollector(wmi, smbios).Collect();
        }
        catch (Exception exception)
        {
            return RamInfo.Unavailable(capture("The memory information could not be read.", exception).Message, collectedAt);
        }
    }

    private static ExpansionSlotInfo CollectSlots(
        SmbiosInfo? smbios,
        IReadOnlyList<StorageDriveInfo> drives,
        RamInfo ram,
        DateTime collectedAt,
        Func<string, Exception, SectionError> capture)
    {
        try
        {
            return new ExpansionSlotCollector(smbios, drives, ram).Collect();
        }
        catch (Exception exception)
        {
            return ExpansionSlotInfo.Unavailable(
                capture("The expansion-slot information could not be read.", exception).Message, collectedAt);
        }
    }

    private UpgradeAnalysisOptions ResolveOptions(Func<string, Exception, SectionError> capture)
    {
        // Injected options are used as-is, and the persisted configuration is not read.
        if (_options is not null)
        {
            return _options;
        }

        try
        {
            return AppConfig.Load().UpgradeAnalysis;
        }
        catch (Exception exception)
        {
            // A configuration defect falls back to the library defaults and is
            // surfaced through the same muted error row as every other section failure.
            capture("The upgrade-analysis settings could not be loaded.", exception);
            return new UpgradeAnalysisOptions();
        }
    }
}
