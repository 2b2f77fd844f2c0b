// Stand-in for LibreHardwareMonitorLib (which is not served here): only the members PrivaVex calls.
// It reads the Linux hwmon devices (/sys/class/hwmon) where the machine has them, and reports no
// hardware anywhere else, Windows included.
namespace LibreHardwareMonitor.Hardware;

/// <summary>The machine's monitored hardware, filled by <see cref="Open"/>.</summary>
public sealed class Computer
{
    private const string HwmonRoot = "/sys/class/hwmon";
    private readonly List<IHardware> _hardware = new();

    /// <summary>Whether processors are reported.</summary>
    public bool IsCpuEnabled { get; set; }

    /// <summary>Whether graphics adapters are reported.</summary>
    public bool IsGpuEnabled { get; set; }

    /// <summary>Whether disks are reported.</summary>
    public bool IsStorageEnabled { get; set; }

    /// <summary>Accepted; the stand-in reports no such hardware.</summary>
    public bool IsMotherboardEnabled { get; set; }

    /// <summary>Accepted; the stand-in reports no such hardware.</summary>
    public bool IsControllerEnabled { get; set; }

    /// <summary>Accepted; the stand-in reports no such hardware.</summary>
    public bool IsMemoryEnabled { get; set; }

    /// <summary>Accepted; the stand-in reports no such hardware.</summary>
    public bool IsNetworkEnabled { get; set; }

    /// <summary>Accepted; the stand-in reports no such hardware.</summary>
    public bool IsBatteryEnabled { get; set; }

    /// <summary>Accepted; the stand-in reports no such hardware.</summary>
    public bool IsPsuEnabled { get; set; }

    /// <summary>Accepted; the stand-in reports no such hardware.</summary>
    public bool IsPowerMonitorEnabled { get; set; }

    /// <summary>The hardware found by <see cref="Open"/> whose kind is enabled.</summary>
    public IReadOnlyList<IHardware> Hardware => _hardware;

    /// <summary>Finds the hardware of the enabled kinds.</summary>
    public void Open()
    {
        _hardware.Clear();
        if (!Directory.Exists(HwmonRoot))
        {
            return;
        }

        foreach (string device in Directory.GetDirectories(HwmonRoot).Order(StringComparer.Ordinal))
        {
            string driver = HwmonHardware.ReadText(Path.Combine(device, "name")) ?? string.Empty;
            HardwareType? type = driver switch
            {
                "coretemp" or "k10temp" or "zenpower" or "cpu_thermal" => HardwareType.Cpu,
                "nouveau" => HardwareType.GpuNvidia,
                "amdgpu" or "radeon" => HardwareType.GpuAmd,
                "i915" or "xe" => HardwareType.GpuIntel,
                "nvme" or "drivetemp" => HardwareType.Storage,
                _ => null,
            };
            if (type is { } kind && IsEnabled(kind))
            {
                _hardware.Add(new HwmonHardware(device, driver, kind));
            }
        }
    }

    /// <summary>Forgets the hardware.</summary>
    public void Close() => _hardware.Clear();

    private bool IsEnabled(HardwareType type) => type switch
    {
        HardwareType.Cpu => IsCpuEnabled,
        HardwareType.Storage => IsStorageEnabled,
        _ => IsGpuEnabled,
    };
}
