// Stand-in for LibreHardwareMonitorLib (which is not served here): only the members PrivaVex calls.
namespace LibreHardwareMonitor.Hardware;

/// <summary>The kinds of sensor the stand-in reports.</summary>
public enum SensorType
{
    /// <summary>Degrees Celsius.</summary>
    Temperature,

    /// <summary>Revolutions per minute.</summary>
    Fan
}
