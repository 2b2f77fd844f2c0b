// Stand-in for LibreHardwareMonitorLib (which is not served here): only the members PrivaVex calls.
namespace LibreHardwareMonitor.Hardware;

/// <summary>One hardware item with its sensors.</summary>
public interface IHardware
{
    /// <summary>The hardware's name, for example a disk model.</summary>
    string Name { get; }

    /// <summary>The kind of hardware.</summary>
    HardwareType HardwareType { get; }

    /// <summary>The hardware's sensors.</summary>
    IReadOnlyList<ISensor> Sensors { get; }

    /// <summary>Hardware items below this one; the stand-in reports none.</summary>
    IReadOnlyList<IHardware> SubHardware { get; }

    /// <summary>Reads every sensor's current value.</summary>
    void Update();
}
