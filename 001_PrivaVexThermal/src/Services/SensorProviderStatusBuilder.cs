/*
 * Turns one poll's readings plus the LibreHardwareMonitor flags in the context into four status
 * rows for the settings panel. Build filters readings by category and source: the disk row counts
 * only SMART readings, while the GPU and CPU rows count everything except LHM readings, which are
 * left to the optional row. BuildGroup reports either a count of available sensors or the best
 * reason none are available, and BuildLhm checks the context flags before falling back to the same
 * counting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PrivaVex.Thermal.Models;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// Summarizes, from a poll's readings, what each sensor source is actually delivering — so the settings panel can name the missing capability (a kernel
/// driver for the CPU, a vendor GPU library for the GPU) instead of showing a blank list.
/// </summary>
public static class SensorProviderStatusBuilder
{
    private const string SmartSource = "SMART";
    private const string LhmSource = "LHM";

    /// <summary>
    /// Builds one status row per capability: Disk (SMART), GPU (native), CPU (native) and, always last, the optional LibreHardwareMonitor row.
    /// </summary>
    public static IReadOnlyList<SensorProviderStatus> Build(IReadOnlyList<SensorReading> readings, SensorProviderStatusContext context)
    {
        System.ArgumentNullException.ThrowIfNull(readings);
        System.ArgumentNullException.ThrowIfNull(context);
        // Row order is fixed as Disk, GPU, CPU, LHM; each Where filter is lazy and runs only when
        // BuildGroup materializes it.
        return
        [
            BuildGroup("Disk (SMART)",
                readings.Where(r => r.Category == SensorCategory.Disk && IsSource(r, SmartSource)),
                noneReason: "No physical disk was detected."),
            BuildGroup("GPU (NVML/ADL)",
                readings.Where(r => r.Category == SensorCategory.Gpu && !IsSource(r, LhmSource)),
                noneReason: "No supported GPU temperature source is available (NVIDIA NVML, AMD ADL or Intel IGCL)."),
            BuildGroup("CPU (ACPI thermal zone)",
                readings.Where(r => r.Category == SensorCategory.Cpu && !IsSource(r, LhmSource)),
                noneReason: "This firmware exposes no ACPI thermal zone. Per-core and package CPU temperatures come from the MSR/DTS registers, " +
                            "which only a signed kernel driver can read (for example the LibreHardwareMonitor driver). Enable the LibreHardwareMonitor " +
                            "option in Settings > Sensors to try it."),
            BuildLhm(readings, context),
        ];
    }

    /// <summary>True when <paramref name="readings"/> contains at least one available reading.</summary>
    public static bool AnyTemperatureAvailable(IEnumerable<SensorReading> readings)
    {
        System.ArgumentNullException.ThrowIfNull(readings);
        foreach (var reading in readings)
        {
            if (reading.IsAvailable)
            {
                // Stops at the first available reading; an empty sequence yields false.
                return true;
            }
        }
        return false;
    }

    private static SensorProviderStatus BuildGroup(string name, IEnumerable<SensorReading> source, string noneReason)
    {
        // Materializing once gives the total for the "of N" text and keeps the Where query from
        // being enumerated twice.
        var all = source.ToList();
        if (all.Count == 0)
        {
            return Unavailable(name, noneReason);
        }

        var reporting = 0;
        string? firstUnavailableReason = null;
        foreach (var reading in all)
        {
            if (reading.IsAvailable)
            {
                reporting++;
            }
            else if (firstUnavailableReason == null)
            {
                // Only the first non-null unavailable reason in reading order is kept; a null
                // reason leaves the slot open for a later reading.
                firstUnavailableReason = reading.UnavailableReason;
            }
        }
        if (reporting <= 0)
        {
            // Every matching reading is unavailable, so the row shows that first reason, or the
            // generic noneReason when no reading carried one.
            return Unavailable(name, firstUnavailableReason ?? noneReason);
        }
        // For example, 3 matching readings with 2 available produce "2 of 3 sensors reporting."
        return new SensorProviderStatus
        {
            Name = name,
            State = SensorProviderState.Reporting,
            Reason = reporting.ToString(CultureInfo.InvariantCulture)
                     + " of " + all.Count.ToString(CultureInfo.InvariantCulture) + " sensors reporting.",
        };
    }

    private static SensorProviderStatus BuildLhm(IReadOnlyList<SensorReading> readings, SensorProviderStatusContext context)
    {
        // Disabled is checked before Failed, so a failure reason in the context is not shown while
        // the option is off.
        if (!context.LibreHardwareMonitorEnabled)
        {
            return new SensorProviderStatus
            {
                Name = "LibreHardwareMonitor (optional)",
                State = SensorProviderState.Disabled,
                Reason = "Off. Enable it in Settings > Sensors to add CPU package temperatures (it needs a signed kernel driver).",
            };
        }
        if (context.LibreHardwareMonitorFailed)
        {
            return new SensorProviderStatus
            {
                Name = "LibreHardwareMonitor (optional)",
                State = SensorProviderState.Failed,
                Reason = context.LibreHardwareMonitorFailureReason
                         ?? "Enabled, but its driver could not start; the native providers are used instead.",
            };
        }
        // When enabled and not failed, LHM readings of every category are counted together in this
        // one row.
        return BuildGroup("LibreHardwareMonitor (optional)",
            readings.Where(r => IsSource(r, LhmSource)),
            noneReason: "Enabled, but it returned no temperature readings.");
    }

    private static SensorProviderStatus Unavailable(string name, string reason) => new()
    {
        Name = name,
        State = SensorProviderState.Unavailable,
        Reason = reason,
    };

    /// <summary>
    /// The comparison ignores case, so "lhm" also matches; a reading with a null Source never
    /// matches, so it falls into the GPU or CPU rows but never the Disk or LHM rows.
    /// </summary>
    private static bool IsSource(SensorReading reading, string source) =>
        string.Equals(reading.Source, source, StringComparison.OrdinalIgnoreCase);
}
