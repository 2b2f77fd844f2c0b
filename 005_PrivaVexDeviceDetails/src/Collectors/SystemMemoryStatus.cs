/*
 * Immutable memory snapshot: total, available and used bytes, plus the used percentage.
 */
namespace PrivaVex.DeviceDetails.Collectors;

internal readonly record struct SystemMemoryStatus(
    long TotalBytes,
    long AvailableBytes,
    long UsedBytes,
    double UsedPercent);
