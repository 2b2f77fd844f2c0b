// Stand-in for LibreHardwareMonitorLib (which is not served here): only the members PrivaVex calls.
namespace LibreHardwareMonitor.Hardware;

/// <summary>One sensor of a hardware item.</summary>
public interface ISensor
{
    /// <summary>The sensor's name, for example "Composite" or "Package id 0".</summary>
    string Name { get; }

    /// <summary>What the sensor measures.</summary>
    SensorType SensorType { get; }

    /// <summary>The value read by the last <see cref="IHardware.Update"/>, or null when none could be read.</summary>
    float? Value { get; }
}
