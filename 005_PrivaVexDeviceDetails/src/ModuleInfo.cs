namespace PrivaVex.DeviceDetails;

/// <summary>
/// Identifies the <c>PrivaVex.DeviceDetails</c> device-details library.
/// </summary>
public static class ModuleInfo
{
    /// <summary>
    /// Same text as this library's root namespace.
    /// </summary>
    public const string Name = "PrivaVex.DeviceDetails";
}
