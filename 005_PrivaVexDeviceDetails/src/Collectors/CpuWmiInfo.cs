namespace PrivaVex.DeviceDetails.Collectors;





/// <summary>
/// Carries the subset of WMI <c>Win32_Processor</c> properties the system
/// details collector consumes.
/// </summary>
/// <param name="Name">CPU display name (<c>Name</c>); may be null when the property is missing or empty.</param>
/// <param name="Cores">Physical core count (<c>NumberOfCores</c>); may be null when absent or non-numeric.</param>
/// <param name="Threads">Logical processor (thread) count (<c>NumberOfLogicalProcessors</c>); may be null when absent or non-numeric.</param>
/// <param name="MaxClockMhz">Rated maximum frequency in MHz (<c>MaxClockSpeed</c>); may be null when absent or non-numeric.</param>
/// <param name="CurrentClockMhz">Current frequency in MHz (<c>CurrentClockSpeed</c>); may be null when absent or non-numeric.</param>
/// <param name="LoadPercent">Average utilization percent (<c>LoadPercentage</c>); may be null when absent or non-numeric.</param>
/// <param name="SocketDesignation">Socket label such as "LGA2066" (<c>SocketDesignation</c>); may be null when absent or empty.</param>
public sealed record CpuWmiInfo(
    string? Name,
    int? Cores,
    int? Threads,
    int? MaxClockMhz,
    int? CurrentClockMhz,
    double? LoadPercent,
    string? SocketDesignation);
