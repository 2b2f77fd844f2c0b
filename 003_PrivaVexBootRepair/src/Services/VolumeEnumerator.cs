using System.Runtime.InteropServices;
using System.Text;

namespace PrivaVex.BootRepair.Services;

/// <summary>
/// Lists the volumes Windows has mounted, as volume GUID roots (<c>\\?\Volume{guid}\</c>),
/// including those without a drive letter such as the EFI System Partition. Nothing is mounted.
/// </summary>
public static class VolumeEnumerator
{
    // A volume GUID path is 49 characters plus the terminator.
    private const int VolumeNameLength = 50;
    private static readonly IntPtr InvalidHandleValue = new(-1);

    /// <summary>Returns every volume GUID root; empty when the volumes cannot be listed.</summary>
    public static IReadOnlyList<string> EnumerateVolumes()
    {
        var volumes = new List<string>();
        var name = new StringBuilder(VolumeNameLength);
        IntPtr find = FindFirstVolumeW(name, VolumeNameLength);
        if (find == InvalidHandleValue)
        {
            return volumes;
        }

        try
        {
            do
            {
                volumes.Add(name.ToString());
            }
            // Ends at ERROR_NO_MORE_FILES, or at any other error with the list as far as it got.
            while (FindNextVolumeW(find, name, VolumeNameLength));
        }
        finally
        {
            FindVolumeClose(find);
        }

        return volumes;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr FindFirstVolumeW(StringBuilder lpszVolumeName, int cchBufferLength);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FindNextVolumeW(IntPtr hFindVolume, StringBuilder lpszVolumeName, int cchBufferLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FindVolumeClose(IntPtr hFindVolume);
}
