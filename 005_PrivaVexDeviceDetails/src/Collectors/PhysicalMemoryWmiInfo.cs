namespace PrivaVex.DeviceDetails.Collectors;





/// <summary>
/// Carries the subset of WMI <c>Win32_PhysicalMemory</c> properties the system
/// details collector consumes.
/// </summary>
/// <param name="CapacityBytes">Installed stick capacity in bytes (<c>Capacity</c>); may be null when absent or non-numeric.</param>
/// <param name="SpeedMts">Factory-rated speed in MT/s (<c>Speed</c>); may be null when absent or non-numeric.</param>
/// <param name="ConfiguredSpeedMts">Running speed in MT/s (<c>ConfiguredClockSpeed</c>); may be null when absent or non-numeric.</param>
/// <param name="FormFactor">SMBIOS form-factor code (<c>FormFactor</c>); may be null when absent or non-numeric.</param>
/// <param name="PartNumber">Vendor-assigned part number (<c>PartNumber</c>); may be null when absent or empty.</param>
/// <param name="DeviceLocator">Motherboard slot label such as "DIMM_A1" (<c>DeviceLocator</c>); may be null when absent or empty.</param>
/// <param name="DataWidth">Module data width in bits (<c>DataWidth</c>); may be null when absent or non-numeric.</param>
public sealed record PhysicalMemoryWmiInfo(
    long? CapacityBytes,
    int? SpeedMts,
    int? ConfiguredSpeedMts,
    ushort? FormFactor,
    string? PartNumber,
    string? DeviceLocator,
    int? DataWidth);
