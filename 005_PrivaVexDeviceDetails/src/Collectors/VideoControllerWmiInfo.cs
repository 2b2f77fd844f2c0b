namespace PrivaVex.DeviceDetails.Collectors;





/// <summary>
/// Carries the subset of WMI <c>Win32_VideoController</c> properties the system
/// details collector consumes.
/// </summary>
/// <param name="Name">Adapter display name (<c>Name</c>); may be null when the property is missing or empty.</param>
/// <param name="DriverVersion">Driver version string (<c>DriverVersion</c>); may be null when the property is missing or empty.</param>
/// <param name="DriverDate">Driver release date (<c>DriverDate</c>); may be null when the property is missing or empty.</param>
/// <param name="AdapterRamBytes">Adapter video-RAM in bytes (<c>AdapterRAM</c>); may be null when absent or non-numeric.</param>
/// <param name="PnpDeviceId">Plug-and-Play device identifier (<c>PNPDeviceID</c>); may be null when absent or empty.</param>
public sealed record VideoControllerWmiInfo(
    string? Name,
    string? DriverVersion,
    string? DriverDate,
    long? AdapterRamBytes,
    string? PnpDeviceId);
