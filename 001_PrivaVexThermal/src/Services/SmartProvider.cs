using PrivaVex.DiskHealth.Services;
using PrivaVex.Thermal.Models;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// Disk temperatures from the SMART service: one reading per physical disk, labelled with the disk
/// model and, when it has volumes, its drive letters, for example "Disk A (C:)".
/// </summary>
public sealed class SmartProvider : ISensorProvider
{
    private readonly SmartService _smart;

    /// <summary>Creates a provider over <paramref name="smart"/>.</summary>
    public SmartProvider(SmartService smart)
    {
        _smart = smart ?? throw new ArgumentNullException(nameof(smart));
    }

    /// <inheritdoc />
    public string Name => "SMART";

    /// <inheritdoc />
    public async Task<IReadOnlyList<SensorReading>> ReadAsync(CancellationToken ct = default)
    {
        var disks = await _smart.GetDisksAsync(ct).ConfigureAwait(false);
        var timestamp = DateTime.Now;
        var readings = new List<SensorReading>(disks.Count);
        foreach (var disk in disks)
        {
            readings.Add(new SensorReading
            {
                Source = Name,
                Label = disk.VolumeLetters.Count > 0 ? disk.DisplayName + " (" + disk.VolumeText + ")" : disk.DisplayName,
                Category = SensorCategory.Disk,
                Celsius = disk.TemperatureCelsius,
                Timestamp = timestamp,
                UnavailableReason = disk.TemperatureCelsius is null
                    ? disk.UnavailableReason ?? "This disk reports no temperature."
                    : null,
            });
        }

        return readings;
    }
}
