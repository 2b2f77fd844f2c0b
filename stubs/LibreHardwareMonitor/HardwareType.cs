// Stand-in for LibreHardwareMonitorLib (which is not served here): only the members PrivaVex calls.
namespace LibreHardwareMonitor.Hardware;

/// <summary>The kinds of hardware the stand-in reports.</summary>
public enum HardwareType
{
    Cpu,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
    Storage
}
