namespace PrivaVex.DeviceDetails.Collectors;





/// <summary>
/// Total and free byte counts for a volume.
/// </summary>
/// <param name="Letter">Volume identifier such as <c>"C"</c>.</param>
/// <param name="TotalBytes">Total-volume bytes.</param>
/// <param name="FreeBytes">Free bytes.</param>
internal readonly record struct VolumeUsage(string Letter, long TotalBytes, long FreeBytes);
