using System;
using System.Linq;
using PrivaVex.Core.Smbios;
using PrivaVex.DeviceDetails.Models;

namespace PrivaVex.DeviceDetails.Collectors;

/// <summary>
/// Builds <see cref="CpuInfo"/> from <see cref="WmiSnapshot.Cpu"/> plus an
/// optional <see cref="SmbiosInfo"/> parse result. Max supported RAM comes
/// from the WMI memory-array capacity first and the SMBIOS memory array
/// second. Utilization defaults to the WMI load percentage and is
/// cross-checked against a GetSystemTimes sample (tolerance below).
/// </summary>
public sealed class CpuCollector
{
    // A WMI load percentage that disagrees with the GetSystemTimes sample by
    // more than this is replaced with the sample.
    private const int UtilizationCrossCheckTolerance = 25;

    private readonly WmiSnapshot _wmi;
    private readonly SmbiosInfo? _smbios;
    private readonly Func<double?> _systemTimesUtilization;

    public CpuCollector(WmiSnapshot wmi, SmbiosInfo? smbios, Func<double?>? systemTimesUtilization = null)
    {
        _wmi = wmi ?? throw new ArgumentNullException(nameof(wmi));
        _smbios = smbios;
        // Without an injected sampler, the live GetSystemTimes sampler is used.
        _systemTimesUtilization = systemTimesUtilization ?? SystemTimesCpuSampler.Sample;
    }

    public CpuInfo Collect()
    {
        // Taken before any read so the failure record carries the same timestamp as a success
        // would.
        var collectedAt = DateTime.Now;
        try
        {
            var row = _wmi.Cpu;
            // A missing processor row gives a null load, leaving the GetSystemTimes sample as the
            // only source.
            var (utilization, source) = ResolveUtilization(row?.LoadPercent);
            var maxSupportedRam = ResolveMaxSupportedRam();

            var info = new CpuInfo
            {
                Name = NullIfBlank(row?.Name),
                Cores = row?.Cores,
                Threads = row?.Threads,
                BaseClockMhz = row?.MaxClockMhz,
                CurrentClockMhz = row?.CurrentClockMhz,
                UtilizationPercent = utilization,
                UtilizationSource = source,
                SocketDesignation = NullIfBlank(row?.SocketDesignation),
                MaxSupportedRamBytes = maxSupportedRam,
                CollectedAt = collectedAt,
            };
            // When HasAnyValue is false, a reason-bearing unavailable record is returned instead
            // of an all-null one.
            return info.HasAnyValue ? info : CpuInfo.Unavailable("Win32_Processor did not report a processor.", collectedAt);
        }
        catch (Exception ex)
        {
            // Any failure while reading becomes an unavailable record; nothing propagates to the
            // caller.
            return CpuInfo.Unavailable("CPU information could not be read: " + ex.Message, collectedAt);
        }
    }

    // WMI load percentage is the base value; the GetSystemTimes sample wins
    // when it differs from it by more than UtilizationCrossCheckTolerance, or
    // when WMI reported nothing. A failing sampler leaves the WMI reading.
    private (double? Percent, string? Source) ResolveUtilization(double? loadPercent)
    {
        double? probe = null;
        // The sampler runs even when WMI has a reading, because the cross-check needs it.
        try { probe = _systemTimesUtilization(); }
        catch (Exception) { probe = null; }    // sampler fault = no probe; WMI reading stays
        if (loadPercent is { } percent)
        {
            if (probe is { } system)
            {
                // Raw values are compared before clamping. WMI 10 against a sample of 50 differs
                // by 40 and the sample wins; WMI 30 against 55 differs by exactly 25 and WMI is
                // kept.
                if (Math.Abs(system - percent) > UtilizationCrossCheckTolerance)
                    return (Math.Clamp(system, 0, 100), "GetSystemTimes");   // probe wins on evidence
            }
            return (Math.Clamp(percent, 0, 100), "WMI");
        }
        return probe is { } p
            ? (Math.Clamp(p, 0, 100), "GetSystemTimes")                     // WMI empty: the probe carries the panel
            : ((double?)null, null);                                        // both sources empty
    }

    /// <summary>
    /// The WMI memory-array maximum capacity (kB) first, then the SMBIOS
    /// memory array's maximum capacity when it is known and positive; null
    /// when neither reported one.
    /// </summary>
    private long? ResolveMaxSupportedRam()
    {
        // Reported in kB: 33,554,432 kB × 1024 = 34,359,738,368 bytes (32 GB).
        var wmiMaxCapacityKb = _wmi.MemoryArrayMaxCapacityKb;
        if (wmiMaxCapacityKb is > 0)
            return wmiMaxCapacityKb.Value * 1024L;

        // SMBIOS is consulted only when WMI gave no positive value, and only if it marks its
        // capacity as known and reports a positive value.
        if (_smbios?.MemoryArray is { IsMaxCapacityKnown: true, MaxCapacityKb: > 0 } smbiosArray)
            return smbiosArray.MaxCapacityKb * 1024L;

        return null;
    }

    /// <summary>
    /// Whitespace-only text becomes null so it does not count as a reported value.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
