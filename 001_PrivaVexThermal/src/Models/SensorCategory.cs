/*
 * Classifies a sensor as CPU, GPU, disk or Other.
 */
namespace PrivaVex.Thermal.Models;

public enum SensorCategory
{
    Cpu,
    Gpu,
    Disk,
    Other
}
