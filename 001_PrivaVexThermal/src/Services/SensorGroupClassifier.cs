using System;
using PrivaVex.Thermal.Models;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// Assigns each reading to a monitor row / trend graph. <see cref="SensorCategory"/> is the authority; source and label are consulted only when the category
/// is not CPU, GPU or Disk, so LibreHardwareMonitor sensors still land in CPU, GPU or Disk.
/// </summary>
public static class SensorGroupClassifier
{
    /// <summary>Classifies <paramref name="reading"/> using its <see cref="SensorReading.Category"/>, <see cref="SensorReading.Source"/> and <see cref="SensorReading.Label"/>.</summary>
    public static SensorGroup Classify(SensorReading reading)
    {
        ArgumentNullException.ThrowIfNull(reading);
        return Classify(reading.Category, reading.Source, reading.Label);
    }

    /// <summary>
    /// Classifies by category, falling back to source (for example "<c>LHM</c>") and label for any other category.
    /// </summary>
    public static SensorGroup Classify(SensorCategory category, string? source, string? label)
    {
        // The category wins outright; source and label of CPU, GPU and Disk readings are never
        // inspected.
        switch (category)
        {
            case SensorCategory.Cpu:
                return SensorGroup.Cpu;
            case SensorCategory.Gpu:
                return SensorGroup.Gpu;
            case SensorCategory.Disk:
                return SensorGroup.Disk;
        }

        // Joining with a space keeps a token from matching across the end of the source and the
        // start of the label.
        string haystack = string.Join(" ", source ?? string.Empty, label ?? string.Empty);
        // Order matters: GPU is tested before CPU, so "GPU Core" lands in Gpu even though "core"
        // is a CPU token. CPU is tested before Disk.
        if (ContainsAny(haystack, GpuTokens))
        {
            return SensorGroup.Gpu;
        }
        if (ContainsAny(haystack, CpuTokens))
        {
            return SensorGroup.Cpu;
        }
        if (ContainsAny(haystack, DiskTokens))
        {
            return SensorGroup.Disk;
        }
        return SensorGroup.Other;
    }

    private static bool ContainsAny(string text, string[] tokens)
    {
        foreach (var token in tokens)
        {
            // This is a case-insensitive substring match, so a token also matches inside longer
            // words.
            if (text.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static readonly string[] GpuTokens = ["gpu", "nvidia", "geforce", "radeon", "graphics", "vram"];
    private static readonly string[] CpuTokens = ["cpu", "core", "package", "processor", "acpi"];
    private static readonly string[] DiskTokens = ["disk", "ssd", "nvme", "hdd", "drive", "smart", "storage"];
}
