/*
 * Identifies a physical disk by device path, byte capacity and volume letters.
 */
namespace PrivaVex.DiskHealth.Models;

public sealed record PhysicalDiskRecord(
    int DiskNumber,
    string DevicePath,
    long CapacityBytes,
    IReadOnlyList<string> VolumeLetters);
