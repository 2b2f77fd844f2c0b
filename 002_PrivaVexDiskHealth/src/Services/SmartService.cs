using System.Runtime.InteropServices;
using PrivaVex.Core.Native;
using PrivaVex.DiskHealth.Models;

namespace PrivaVex.DiskHealth.Services;

/// <summary>
/// Orchestrates disk enumeration, identity, and SMART reads into a single
/// <see cref="DiskInfo"/> per physical disk. Per-disk failures are isolated in
/// <c>Collect</c>: a single bad or offline disk never tears down the whole list.
/// </summary>
public sealed class SmartService
{
    private readonly DiskEnumerator _enumerator;
    private readonly IdentityReader _identity;
    private readonly MediaClassifier _media;
    private readonly AtaSmartReader _ata;
    private readonly NvmeSmartReader _nvme;
    private readonly ScsiSmartReader _scsi;
    private readonly WmiDiskTemperatureReader _wmiTemperature;
    private readonly PrivaVex.Core.Configuration.HealthThresholdOptions? _healthThresholds;

    /// <summary>
    /// Both readers get null here. The SCSI reader, the WMI temperature reader and the thresholds
    /// are left to the defaults in the main constructor.
    /// </summary>
    public SmartService()
        : this(new DiskEnumerator(), new IdentityReader(), new MediaClassifier(), new AtaSmartReader(null), new NvmeSmartReader(null))
    {
    }

    public SmartService(
        DiskEnumerator enumerator,
        IdentityReader identity,
        MediaClassifier media,
        AtaSmartReader ata,
        NvmeSmartReader nvme,
        ScsiSmartReader? scsi = null,
        WmiDiskTemperatureReader? wmiTemperature = null,
        PrivaVex.Core.Configuration.HealthThresholdOptions? healthThresholds = null)
    {
        _enumerator = enumerator ?? throw new ArgumentNullException(nameof(enumerator));
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
        _media = media ?? throw new ArgumentNullException(nameof(media));
        _ata = ata ?? throw new ArgumentNullException(nameof(ata));
        _nvme = nvme ?? throw new ArgumentNullException(nameof(nvme));
        // The SCSI and WMI readers are optional and get default instances, unlike the five
        // required dependencies above.
        _scsi = scsi ?? new ScsiSmartReader();
        _wmiTemperature = wmiTemperature ?? new WmiDiskTemperatureReader();
        // Null thresholds mean they are loaded from configuration on each Collect run.
        _healthThresholds = healthThresholds;
    }

    /// <summary>
    /// Enumerates all physical disks and builds a <see cref="DiskInfo"/> for each. Callers
    /// multiplex health, SMART attributes, and identity off this one result.
    /// </summary>
    /// <exception cref="OperationCanceledException">Thrown when <paramref name="ct"/> is cancelled,
    /// propagated from <see cref="Task.Run{TResult}"/>.</exception>
    public Task<IReadOnlyList<DiskInfo>> GetDisksAsync(CancellationToken ct = default)
    {
        // The token also goes to Task.Run, so a token that is already cancelled faults the task as
        // cancelled without ever calling Collect.
        return Task.Run(() => Collect(ct), ct);
    }

    private IReadOnlyList<DiskInfo> Collect(CancellationToken ct)
    {
        var results = new List<DiskInfo>();

        IReadOnlyList<PhysicalDiskRecord> disks;
        try
        {
            disks = _enumerator.EnumerateDisks();
        }
        catch (Exception)
        {
            // Enumeration itself failing yields an empty list; the view renders a "no disks" state.
            return results;
        }

        // The media map, the Win32_DiskDrive rows, the WMI temperatures and the thresholds are
        // fetched once per run and looked up by disk number, not queried again for each disk.
        var mediaMap = _media.ClassifyAll();

        // Win32_DiskDrive serves as a second identity source for each disk.
        var win32Disks = IdentityReader.QueryWin32DiskDrives();
        var wmiTemperatures = _wmiTemperature.Read();
        var healthThresholds = _healthThresholds ?? LoadHealthThresholdsFromConfig();

        foreach (var disk in disks)
        {
            // Cancellation is checked only between disks, so a read already in progress finishes
            // first.
            ct.ThrowIfCancellationRequested();

            try
            {
                results.Add(Build(disk, mediaMap, win32Disks, wmiTemperatures, healthThresholds));
            }
            catch (OperationCanceledException)
            {
                // This rethrow must come before the general catch. Otherwise cancellation would be
                // swallowed and turned into a placeholder disk.
                throw;
            }
            catch (Exception)
            {
                // One bad disk must not blank the whole list: record a minimal placeholder.
                results.Add(Fallback(disk, "Disk health could not be read for this device."));
            }
        }

        return results;
    }

    private DiskInfo Build(
        PhysicalDiskRecord disk,
        IReadOnlyDictionary<int, DiskMediaType> mediaMap,
        IReadOnlyDictionary<int, Win32DiskDriveInfo> win32Disks,
        IReadOnlyDictionary<int, double> wmiTemperatures,
        PrivaVex.Core.Configuration.HealthThresholdOptions thresholds)
    {
        // win32 stays null when Win32_DiskDrive has no row for this disk number.
        win32Disks.TryGetValue(disk.DiskNumber, out var win32);
        var identity = _identity.Read(disk.DevicePath, disk.DiskNumber, win32);

        mediaMap.TryGetValue(disk.DiskNumber, out var classifiedMedia);

        // Cascade: NVMe => NVMe only. SCSI family => SCSI/NVMe/ATA. Else => ATA/NVMe.
        AtaSmartResult? ata = null;
        NvmeSmartResult? nvme = null;
        ScsiSmartResult? scsi = null;
        if (identity.BusType == Core.Native.STORAGE_BUS_TYPE.BusTypeNvme)
        {
            // Deterministic NVMe protocol: skip the SCSI arm.
            nvme = _nvme.Read(disk.DevicePath);
        }
        else if (IsScsiFamily(identity.BusType))
        {
            scsi = _scsi.Read(disk.DevicePath);
            if (!scsi.Available)
            {
                // Cross-protocol fallback when SCSI yields nothing.
                nvme = _nvme.Read(disk.DevicePath);
                if (!nvme.Available)
                {
                    ata = _ata.Read(disk.DevicePath, identity.BusType, identity.Model, identity.Serial, identity.Firmware);
                }
            }
        }
        else
        {
            // Every other bus: ATA first, NVMe fallback only (not SCSI).
            ata = _ata.Read(disk.DevicePath, identity.BusType, identity.Model, identity.Serial, identity.Firmware);
            if (!ata.Available)
            {
                nvme = _nvme.Read(disk.DevicePath);
            }
        }

        // A reader's result counts only when it is both Available and carries Data.
        var nvmeData = nvme is { Available: true, Data: not null } ? nvme.Data : null;
        var ataData = ata is { Available: true, Data: not null } ? ata.Data : null;
        // SCSI health counts only when it yielded something actionable: decoded
        // attributes OR a predicted failure.
        var scsiData = scsi is { Available: true, Data: not null } ? scsi.Data : null;
        // An available SCSI read with no attributes and no failure prediction does not count as
        // SMART data.
        var scsiUseful = scsiData is { } s && (s.Attributes.Count > 0 || s.FailurePredicted);

        var hasSmartData = nvmeData is not null || ataData is not null || scsiUseful;

        string? reason = null;
        // The reason is looked up in NVMe, ATA, SCSI order because that is the fallback order.
        // When SCSI returned data that was not useful, that case gets its own message.
        if (!hasSmartData)
        {
            // Prefer the outcome's own explanation over a generic guess when one exists.
            reason = scsiData is null
                ? nvme?.UnavailableReason
                    ?? ata?.UnavailableReason
                    ?? scsi?.UnavailableReason
                    ?? "SMART data is not available for this device."
                : "SCSI LOG SENSE returned data but this device exposes no SMART health attributes.";
        }

        // NVMe and ATA are mutually exclusive single-protocol paths; never mix sources.
        // SCSI contributes attributes only when ATA produced none (it never out-ranks ATA).
        var attributes = ataData is not null ? ataData.Attributes
                         : scsiData is not null ? scsiData.Attributes
                         : Array.Empty<SmartAttribute>();

        // NVMe data implies solid state. Otherwise the ATA flag is used, and it stays null when
        // neither protocol answered.
        var smartSolidState = nvmeData is not null ? true : ataData?.IsSolidState;

        // Rotational speed comes only from ATA data, and only when there is no NVMe data.
        var rpm = nvmeData is null ? ataData?.Rpm : null;

        // Power-on hours come from the NVMe health log or the ATA data; the rule note from the ATA data.
        var powerOnHours = nvmeData?.PowerOnHours ?? ataData?.PowerOnHours;
        var powerOnHoursRuleNote = ataData?.PowerOnHoursRuleNote;

        // The first source that has a value wins, in this order: NVMe health log, ATA attribute,
        // SCSI log, NVMe property fallback, ATA property fallback, WMI. The label records which
        // one was used for the report.
        double? temperature = nvmeData?.TemperatureCelsius;
        string? temperatureSource = null;
        if (temperature is not null)
        {
            temperatureSource = "NVMe health log";
        }
        else if (ataData?.TemperatureCelsius is { } ataTemp)
        {
            temperature = ataTemp;
            temperatureSource = "SMART attribute";
        }
        else if (scsiData?.TemperatureCelsius is { } scsiTemp)
        {
            temperature = scsiTemp;
            temperatureSource = "SCSI LOG SENSE";
        }
        else if (nvme?.FallbackTemperatureCelsius is { } nvmeFallbackTemp)
        {
            temperature = nvmeFallbackTemp;
            temperatureSource = "StorageDeviceTemperatureProperty";
        }
        else if (ata?.FallbackTemperatureCelsius is { } ataFallbackTemp)
        {
            temperature = ataFallbackTemp;
            temperatureSource = "StorageDeviceTemperatureProperty";
        }
        else if (wmiTemperatures.TryGetValue(disk.DiskNumber, out var wmiTemp))
        {
            temperature = wmiTemp;
            temperatureSource = "MSFT_StorageReliabilityCounter (WMI)";
        }

        var media = ResolveMedia(classifiedMedia, smartSolidState, rpm, identity.BusType);

        // A SMART-derived solid-state answer takes precedence. The resolved media type is used
        // only when SMART gave none.
        var effectiveSsd = smartSolidState ?? media switch
        {
            DiskMediaType.Ssd => true,
            DiskMediaType.Hdd => false,
            _ => (bool?)null,
        };

        // ScsiFailurePredicted is passed as true or null, never false, so a missing SCSI prediction is
        // not read as evidence that the disk is healthy.
        var health = HealthScorer.Score(new DiskHealthInput(
            SmartAvailable: hasSmartData,
            UnavailableReason: reason,
            IsSolidState: effectiveSsd,
            AtaAttributes: attributes,
            Nvme: nvmeData,
            PowerOnHours: powerOnHours,
            ScsiFailurePredicted: scsiData?.FailurePredicted == true ? true : null,
            PowerOnHoursRuleNote: powerOnHoursRuleNote,
            Rpm: rpm), thresholds);

        // Rpm is dropped for SSDs even when ATA reported a value.
        return new DiskInfo
        {
            DiskNumber = disk.DiskNumber,
            DevicePath = disk.DevicePath,
            Model = identity.Model,
            Serial = identity.Serial,
            Firmware = identity.Firmware,
            BusType = identity.BusType,
            MediaType = media,
            CapacityBytes = disk.CapacityBytes,
            VolumeLetters = disk.VolumeLetters,
            HealthScore = health.Score,
            Health = health.Status,
            LifespanPercent = health.LifespanPercent,
            LifespanBasis = health.LifespanBasis,
            TemperatureCelsius = temperature,
            TemperatureSource = temperatureSource,
            Rpm = media == DiskMediaType.Ssd ? null : rpm,
            PowerOnHours = powerOnHours,
            PowerOnHoursRuleNote = powerOnHoursRuleNote,
            Attributes = attributes,
            HealthReasons = health.Reasons,
            UnavailableReason = reason,
            SmartAvailable = hasSmartData,
            SmartSupport = ata?.SmartSupport ?? AtaSmartSupport.Unknown,
            Nvme = nvmeData,
        };
    }

    private static PrivaVex.Core.Configuration.HealthThresholdOptions LoadHealthThresholdsFromConfig()
    {
        try
        {
            // A missing Thresholds section falls back to the defaults, just as a failed load does.
            return PrivaVex.Core.Configuration.AppConfig.Load().Health.Thresholds
                   ?? new PrivaVex.Core.Configuration.HealthThresholdOptions();
        }
        catch (Exception)
        {
            // Config load never fails the disk read: fall back to the default thresholds.
            return new PrivaVex.Core.Configuration.HealthThresholdOptions();
        }
    }

    private static bool IsScsiFamily(Core.Native.STORAGE_BUS_TYPE busType)
    {
        return busType is
            Core.Native.STORAGE_BUS_TYPE.BusTypeScsi or
            Core.Native.STORAGE_BUS_TYPE.BusTypeRAID or
            Core.Native.STORAGE_BUS_TYPE.BusTypeSas;
    }

    private static bool IsProtocolAmbiguous(Core.Native.STORAGE_BUS_TYPE busType)
    {
        return busType is
            Core.Native.STORAGE_BUS_TYPE.BusTypeUnknown or
            Core.Native.STORAGE_BUS_TYPE.BusTypeRAID or
            Core.Native.STORAGE_BUS_TYPE.BusTypeVirtual or
            Core.Native.STORAGE_BUS_TYPE.BusTypeFileBackedVirtual;
    }

    /// <summary>
    /// Picks the best available media type: the classifier's answer first, then the SMART
    /// solid-state flag, the NVMe bus type, and finally treating a positive rotational speed
    /// (or a known non-SSD) as an HDD before giving up with Unknown.
    /// </summary>
    private static DiskMediaType ResolveMedia(DiskMediaType classified, bool? isSolidState, int? rpm, Core.Native.STORAGE_BUS_TYPE busType)
    {
        // A non-Unknown classifier answer always wins, even over SMART data that disagrees.
        if (classified != DiskMediaType.Unknown)
        {
            return classified;
        }

        if (isSolidState == true || busType == Core.Native.STORAGE_BUS_TYPE.BusTypeNvme)
        {
            return DiskMediaType.Ssd;
        }

        // With no SSD flag and 7200 rpm the result is Hdd. With no SSD flag and 0 or no rpm it is
        // Unknown. A false SSD flag gives Hdd even with no rpm.
        if (isSolidState != false && rpm is not > 0)
        {
            return DiskMediaType.Unknown;
        }

        return DiskMediaType.Hdd;
    }

    /// <summary>
    /// The placeholder has Fair health, no score, no identity and no SMART data. Only the
    /// enumeration facts and the reason are filled in.
    /// </summary>
    private static DiskInfo Fallback(PhysicalDiskRecord disk, string reason)
    {
        return new DiskInfo
        {
            DiskNumber = disk.DiskNumber,
            DevicePath = disk.DevicePath,
            CapacityBytes = disk.CapacityBytes,
            VolumeLetters = disk.VolumeLetters,
            Health = PrivaVex.Core.Models.HealthStatus.Fair,
            UnavailableReason = reason,
        };
    }
}
