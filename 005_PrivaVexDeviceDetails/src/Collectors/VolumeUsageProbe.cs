using System.IO;

namespace PrivaVex.DeviceDetails.Collectors;

/// <summary>
/// Reads total and free bytes of every mounted fixed or removable volume.
/// </summary>
internal static class VolumeUsageProbe
{
    /// <summary>
    /// Usage per volume, keyed the way <c>DiskInfo.VolumeLetters</c> writes its letters
    /// (<c>"C:"</c>). A volume that is not ready or cannot be read is left out.
    /// </summary>
    public static IReadOnlyDictionary<string, VolumeUsage> Read()
    {
        var volumes = new Dictionary<string, VolumeUsage>(StringComparer.OrdinalIgnoreCase);

        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable))
            {
                continue;
            }

            try
            {
                if (!drive.IsReady)
                {
                    continue;
                }

                // "C:\" becomes the key "C:" and the letter "C".
                string root = drive.Name.TrimEnd('\\');
                volumes[root] = new VolumeUsage(root.TrimEnd(':'), drive.TotalSize, drive.TotalFreeSpace);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        return volumes;
    }
}
